// Stand-in for the game's interface (the host program): windows on the engine's UI hierarchy (main menu, options
// with tabs, alerts, key list, mecha editor), the game's own buttons, toggles and combos, and the key settings.
// The host builds the windows' GameObjects and calls _Open/_Update/_Close; a control fires its event when set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIMainMenu uiMainMenu;
    public UIOptionWindow optionWindow;
}

public static partial class GameCamera
{
    public static Camera main;
}

// Une fenêtre : ouverte, mise à jour à chaque image tant qu'elle est ouverte, fermée.
public partial class ManualBehaviour : MonoBehaviour
{
    public bool active;
    public void _Open() { active = true; gameObject.SetActive(true); _OnOpen(); }
    public void _Close() { active = false; gameObject.SetActive(false); }
    public void _Update() { if (active) _OnUpdate(); }
    protected virtual void _OnOpen() { }
    protected virtual void _OnUpdate() { }
}

public partial class Localizer : MonoBehaviour
{
    public string stringKey = "";
}

// Bouton du jeu : le clic rend data ; bulle d'aide (tips) et état surligné.
public partial class UIButton : MonoBehaviour
{
    public struct TipSettings { public string tipTitle, tipText; }
    public class Transition { public Graphic target; }

    public int data;
    public bool highlighted;
    public TipSettings tips;
    public Transition[] transitions;
    public event Action<int> onClick, onRightClick;

    public void Clic() { onClick?.Invoke(data); }
    public void ClicDroit() { onRightClick?.Invoke(data); }
}

public partial class UIToggle : MonoBehaviour
{
    public Toggle toggle;
    public bool isOn { get { return toggle.isOn; } set { toggle.isOn = value; } }
}

// Liste déroulante : le texte affiché est l'élément choisi (traduit si translated) ; changer itemIndex
// prévient onItemIndexChange.
public partial class UIComboBox : MonoBehaviour
{
    public UnityEvent onItemIndexChange = new UnityEvent();
    public List<string> Items = new List<string>();
    public List<int> ItemsData = new List<int>();
    public Text m_Text;
    private bool translated = true;
    private int index;

    public int itemIndex
    {
        get { return index; }
        set { if (index == value) return; index = value; UpdateItems(); onItemIndexChange.Invoke(); }
    }

    public void UpdateItems()
    {
        string t = index >= 0 && index < Items.Count ? Items[index] : "";
        if (m_Text != null) m_Text.text = translated ? Localization.Translate(t) : t;
    }
}

public partial class UITweener : MonoBehaviour { }

// Options : un bouton, un titre et un panneau par onglet, rangés par index d'onglet.
public partial class UIOptionWindow : ManualBehaviour
{
    private UIButton[] tabButtons = new UIButton[0];
    private Text[] tabTexts = new Text[0];
    private UITweener[] tabTweeners = new UITweener[0];
    private int tabIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTabIndex(int index)
    {
        tabIndex = index;
        for (int i = 0; i < tabButtons.Length; i++) if (tabButtons[i] != null) tabButtons[i].highlighted = i == index;
        for (int i = 0; i < tabTweeners.Length; i++) if (tabTweeners[i] != null) tabTweeners[i].gameObject.SetActive(i == index);
    }

    private void OnTabButtonClick(int index) { SetTabIndex(index); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen() { SetTabIndex(tabIndex); }
}

public partial class UIMainMenu : ManualBehaviour
{
    public UIButton continueButton;
    private bool locked;

    // « Continuer » : la partie quittée en dernier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnContinueButtonClick()
    {
        if (locked || !GameSave.SaveExist(GameSave.LastExit)) return;
        locked = true;
        DSPGame.StartGame(GameSave.LastExit);
    }
}

public partial class UIWarningItemEntry : MonoBehaviour
{
    public UIButton button;
    public int detailId1;
    public Image iconImage1;
    public RectTransform rectTrans;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        ItemProto p = LDB.items.Select(detailId1);
        if (iconImage1 != null) iconImage1.sprite = p?.iconSprite;
    }
}

public partial class UIWarningWindow : ManualBehaviour
{
    private List<UIWarningItemEntry> itemEntries = new List<UIWarningItemEntry>();
    public Camera uiCam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        foreach (UIWarningItemEntry e in itemEntries) if (e != null && e.gameObject.activeInHierarchy) e.Refresh();
    }
}

public partial class UIKeyEntry : MonoBehaviour
{
    public Text functionText;
    private BuiltinKey builtinKey;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEntry(BuiltinKey key)
    {
        builtinKey = key;
        RefreshTranslate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTranslate()
    {
        if (functionText != null) functionText.text = Localization.Translate("KEY" + builtinKey.name);
    }
}

public partial class UIMechaEditor : ManualBehaviour
{
    public MechaAppearance mechaAppearance;

    public bool LoadMechaAppearance(string path)
    {
        try { mechaAppearance = MechaAppearance.LoadFromFile(path); }
        catch (Exception) { mechaAppearance = null; }
        return mechaAppearance != null;
    }
}

public enum ECombineKeyAction { OnceClick, LongPress, DoubleClick }

// Raccourci : une touche (KeyCode) et ses réglages.
public partial struct CombineKey
{
    public int keyCode;
    public byte modifier;
    public ECombineKeyAction action;
    public bool noneKey;

    public CombineKey(int keyCode, byte modifier, ECombineKeyAction action, bool noneKey)
    {
        this.keyCode = keyCode; this.modifier = modifier; this.action = action; this.noneKey = noneKey;
    }

    public bool IsNull() { return keyCode == 0 && !noneKey; }
    public bool GetKey() { return !IsNull() && Input.GetKey((KeyCode)keyCode); }
    public bool GetKeyDown() { return !IsNull() && Input.GetKeyDown((KeyCode)keyCode); }
    // Comme les réglages l'affichent : une lettre ou un chiffre par son caractère, après Shift, Ctrl, Alt (bits 1, 2, 4).
    public override string ToString()
    {
        bool car = keyCode >= 'a' && keyCode <= 'z' || keyCode >= '0' && keyCode <= '9';
        return ((modifier & 1) != 0 ? "Shift+" : "") + ((modifier & 2) != 0 ? "Ctrl+" : "") + ((modifier & 4) != 0 ? "Alt+" : "")
            + (car ? char.ToUpperInvariant((char)keyCode).ToString() : ((KeyCode)keyCode).ToString());
    }
}

public partial struct BuiltinKey
{
    public string name;
    public int id;
    public CombineKey key;
    public bool canOverride;
    public int conflictGroup;

    public BuiltinKey(string name, int id, int keyCode, byte modifier, ECombineKeyAction action, bool noneKey, bool canOverride, int conflictGroup)
    {
        this.name = name; this.id = id; key = new CombineKey(keyCode, modifier, action, noneKey);
        this.canOverride = canOverride; this.conflictGroup = conflictGroup;
    }
}

public partial class KeyConfig
{
    public BuiltinKey[] builtinKeys = new BuiltinKey[0];
}

// Touches réglées par le joueur (par id de raccourci) ; inputing pendant une saisie de texte.
public static partial class VFInput
{
    public static CombineKey[] override_keys = new CombineKey[256];
    public static bool inputing;
}
