// Stand-in for the game's interface scene (the host program, not rebuilt): the GameObjects that the game's windows are
// made of, built with plain code under "UI Root": the main menu (Continuer, Nouvelle partie, Options, Quitter), the
// options window (tab buttons, panels, the settings rows of content-3 and the key list of content-4) and the warning
// window with its item entries. Each window's private links are set here, as the scene file sets them in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Interface
{
    public static UIWarningWindow fenetreAlertes;

    private static GameObject Element(string nom, Transform parent, params Type[] composants)
    {
        var g = new GameObject(nom, new[] { typeof(RectTransform) }.Concat(composants).ToArray());
        g.transform.SetParent(parent);
        ((RectTransform)g.transform).sizeDelta = new Vector2(200, 30);
        return g;
    }

    // Un libellé : un Text et son Localizer (le mot de la langue du jeu).
    private static Text Libelle(GameObject g, string texte)
    {
        Text t = g.GetComponent<Text>() ?? g.AddComponent<Text>();
        t.text = texte;
        g.AddComponent<Localizer>().stringKey = texte;
        return t;
    }

    private static UIButton Bouton(string nom, Transform parent, string texte)
    {
        GameObject g = Element(nom, parent, typeof(UIButton));
        Libelle(Element("text", g.transform), texte);
        return g.GetComponent<UIButton>();
    }

    private static UIToggle Case(Transform parent)
    {
        GameObject g = Element("CheckBox", parent, typeof(Toggle), typeof(UIToggle));
        g.GetComponent<UIToggle>().toggle = g.GetComponent<Toggle>();
        return g.GetComponent<UIToggle>();
    }

    public static void Construire()
    {
        var racine = new GameObject("UI Root", typeof(UIRoot));
        UIRoot.instance = racine.GetComponent<UIRoot>();
        GameCamera.main = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();

        GameObject menu = Element("Main Menu", racine.transform, typeof(UIMainMenu));
        UIMainMenu m = menu.GetComponent<UIMainMenu>();
        UIRoot.instance.uiMainMenu = m;
        m.continueButton = Bouton("button-continue", menu.transform, "Continuer");
        Bouton("button-new", menu.transform, "Nouvelle partie").onClick += d => DSPGame.StartGame("Nouvelle partie");
        Bouton("button-options", menu.transform, "Options").onClick += d => Options();
        Bouton("button-quit", menu.transform, "Quitter").onClick += d => Hote.Quitter();
        m.Brancher();

        GameObject options = Element("Option Window", racine.transform, typeof(UIOptionWindow));
        UIOptionWindow w = options.GetComponent<UIOptionWindow>();
        UIRoot.instance.optionWindow = w;
        string[] onglets = { "Jeu", "Graphismes", "Son", "Touches", "Interface", "Avancé" };
        Transform ligne = Element("tab-line", options.transform).transform, details = Element("details", options.transform).transform;
        var boutons = new UIButton[onglets.Length];
        var textes = new Text[onglets.Length];
        var panneaux = new UITweener[onglets.Length];
        for (int i = 0; i < onglets.Length; i++)
        {
            boutons[i] = Bouton("tab-button-" + i, ligne, onglets[i]);
            boutons[i].data = i;
            ((RectTransform)boutons[i].transform).anchoredPosition = new Vector2(160 * i, 0);
            textes[i] = boutons[i].GetComponentInChildren<Text>(true);
            panneaux[i] = Element("content-" + i, details, typeof(UITweener)).GetComponent<UITweener>();
        }
        w.Onglets(boutons, textes, panneaux);
        Transform contenu = Element("content", Element("viewport", Element("scroll-view", Element("list", panneaux[3].transform).transform).transform).transform).transform;
        Bouton("revert-button", panneaux[3].transform, "Rétablir");
        Reglages(contenu);
        Element("content", Element("viewport", Element("scroll-view", Element("list", panneaux[4].transform).transform, typeof(ScrollRect)).transform).transform);
        options.SetActive(false);

        GameObject alertes = Element("Warning Window", racine.transform, typeof(UIWarningWindow));
        UIWarningWindow aw = fenetreAlertes = alertes.GetComponent<UIWarningWindow>();
        aw.uiCam = GameCamera.main;
        for (int i = 0; i < 6; i++)
        {
            GameObject e = Element("item-entry-" + i, alertes.transform, typeof(UIWarningItemEntry), typeof(UIButton));
            UIWarningItemEntry x = e.GetComponent<UIWarningItemEntry>();
            x.button = e.GetComponent<UIButton>();
            x.iconImage1 = Element("icon", e.transform, typeof(Image)).GetComponent<Image>();
            x.rectTrans = (RectTransform)e.transform;
            x.rectTrans.anchoredPosition = new Vector2(1800, 900 - 40 * i);
            x.rectTrans.sizeDelta = new Vector2(36, 36);
            e.SetActive(false);
            aw.Entrees.Add(x);
        }
        alertes.SetActive(false);
    }

    // Les lignes de réglages du jeu (panneau content-3), que le jeu montre et que les mods recopient.
    private static void Reglages(Transform contenu)
    {
        GameObject r = Element("autosave", contenu, typeof(Text));
        Libelle(r, "Sauvegarde automatique");
        GameObject s = Element("Slider", r.transform, typeof(Slider));
        s.GetComponent<Slider>().maxValue = 60;
        Element("Text", s.transform, typeof(Text));
        foreach (string nom in new[] { "tech-queue", "intelligent-move", "new-multi-thread" })
        {
            r = Element(nom, contenu, typeof(Text));
            Libelle(r, nom);
            Case(r.transform);
        }
        Element("Text", contenu.Find("intelligent-move"), typeof(Text)).SetActive(false);
        Bouton("button", contenu.Find("new-multi-thread"), "Ouvrir");
        r = Element("building-view", contenu, typeof(Text));
        Libelle(r, "Vue des bâtiments");
        GameObject c = Element("ComboBox", r.transform, typeof(UIComboBox));
        UIComboBox combo = c.GetComponent<UIComboBox>();
        combo.m_Text = Element("Text", c.transform, typeof(Text)).GetComponent<Text>();
        Element("Dropdown List", c.transform);
        combo.Items = new List<string> { "Normale", "Simplifiée" };
        combo.ItemsData = new List<int> { 0, 1 };
        combo.UpdateItems();
        r = Element("building-warn", contenu, typeof(Text));
        Libelle(r, "Alertes des bâtiments");
        for (int i = 1; i <= 3; i++)
        {
            GameObject b = Element("button-" + i, r.transform, typeof(UIButton), typeof(Button));
            Element("floor", b.transform, typeof(Image));
            Element("image", b.transform, typeof(Image));
        }
    }

    // La fenêtre des options, ouverte avec la liste des touches à jour.
    public static void Options()
    {
        UIOptionWindow w = UIRoot.instance.optionWindow;
        Transform liste = w.transform.Find("details/content-4/list/scroll-view/viewport/content");
        foreach (Transform t in liste.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(t.gameObject);
        foreach (BuiltinKey k in DSPGame.key.builtinKeys)
        {
            GameObject g = Element("key-entry-" + k.id, liste, typeof(UIKeyEntry));
            UIKeyEntry e = g.GetComponent<UIKeyEntry>();
            e.functionText = Element("function-text", g.transform, typeof(Text)).GetComponent<Text>();
            e.SetEntry(k);
        }
        w._Open();
    }

    // La fenêtre des alertes : une entrée par objet manquant ou déchet signalé.
    public static void Alertes(WarningSystem ws)
    {
        UIWarningWindow w = fenetreAlertes;
        List<int> objets = new List<int>();
        for (int i = 1; i < ws.warningCursor; i++)
            if (ws.warningPool[i].id == i && ws.warningPool[i].state > 0 && (ws.warningPool[i].signalId == 405 || ws.warningPool[i].signalId == 406)
                && !objets.Contains(ws.warningPool[i].detailId1)) objets.Add(ws.warningPool[i].detailId1);
        for (int i = 0; i < w.Entrees.Count; i++)
        {
            w.Entrees[i].detailId1 = i < objets.Count ? objets[i] : 0;
            w.Entrees[i].gameObject.SetActive(i < objets.Count);
        }
        w._Update();
    }
}

public partial class UIMainMenu
{
    // « Continuer » : le bouton mène au gestionnaire du menu.
    internal void Brancher() { continueButton.onClick += d => OnContinueButtonClick(); }

    // Le menu s'ouvre avec « Continuer » si une partie a été quittée.
    public void Montrer()
    {
        locked = false;
        continueButton.gameObject.SetActive(GameSave.SaveExist(GameSave.LastExit));
        _Open();
    }
}

public partial class UIOptionWindow
{
    internal void Onglets(UIButton[] boutons, Text[] textes, UITweener[] panneaux)
    {
        tabButtons = boutons; tabTexts = textes; tabTweeners = panneaux;
        foreach (UIButton b in boutons) b.onClick += OnTabButtonClick;
    }
}

public partial class UIWarningWindow
{
    internal List<UIWarningItemEntry> Entrees { get { return itemEntries; } }
}
