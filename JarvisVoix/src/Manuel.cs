/*
 * Generates one HTML page from every language's phrase set and opens it in the default browser.
 * Ecrire walks Phrases.Toutes(), letting Page write one section per language while it collects the
 * language options, then fills the Modele template with those, the default language and the
 * assistant's name. Page turns each language's Manuel plan into nested theme and column details
 * blocks and hands each command to Fiche. The embedded script shows one section at a time and
 * keeps open blocks, text size and language in localStorage, keyed by the ids that Page numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

// Manuel HTML : page autonome, une section par langue, avec recherche et préférences mémorisées.
internal static class Manuel
{
    private static string Fichier { get { return Path.Combine(JarvisVoix.Donnees, "11 Manuel.html"); } }
    /// <summary>
    /// Every piece of text from the phrase data or the settings goes through this before it is
    /// appended, whether it lands in element text or in an attribute.
    /// </summary>
    private static string H(string s) { return WebUtility.HtmlEncode(s); }

    public static void Ouvrir()
    {
        // The file is rewritten on every open, so it always matches the current phrases; any
        // failure is logged, not thrown.
        // Mono does not hand a file to the browser through the shell; xdg-open does.
        try { Ecrire(); if (Type.GetType("Mono.Runtime") != null) Process.Start("xdg-open", "\"" + Fichier + "\""); else Process.Start(Fichier); }
        catch (Exception e) { JarvisVoix.Journal("Manuel : " + e.Message); }
    }

    public static void Ecrire()
    {
        StringBuilder p = new StringBuilder(), langues = new StringBuilder();
        foreach (Phrases l in Phrases.Toutes())
        {
            langues.Append("<option value=").Append(H(l.Code)).Append('>').Append(H(l.Nom)).Append("</option>");
            Page(p, l, l.Code);
        }
        // Modele holds @defaut twice, in the html lang attribute and in the script's fallback
        // language, and Replace fills both. UTF8Encoding(true) writes a byte order mark.
        File.WriteAllText(Fichier, Modele.Replace("@defaut", Reglages.Langue).Replace("@nom", H(Reglages.Nom))
            .Replace("@langues", langues.ToString()).Replace("@pages", p.ToString()), new UTF8Encoding(true));
    }

    private static void Page(StringBuilder b, Phrases p, string code)
    {
        // A key missing from Textes falls back to the key itself, so an untranslated label shows
        // as its key rather than failing. {nom} is substituted before encoding.
        Func<string, string> texte = k => (p.Textes.TryGetValue(k, out string v) ? v : k).Replace("{nom}", Reglages.Nom);
        Func<string, string> t = k => H(texte(k));
        // These data attributes carry the labels for the page's fixed controls; the script copies
        // them from the visible section on each language change.
        b.Append("<section lang=").Append(code).Append(" data-chercher='").Append(t("manuel_chercher"))
         .Append("' data-deplier='").Append(t("manuel_deplier")).Append("' data-replier='").Append(t("manuel_replier"))
         .Append("' data-petit='").Append(t("manuel_petit")).Append("' data-grand='").Append(t("manuel_grand"))
         .Append("' data-langue='").Append(t("manuel_langue")).Append("' data-titre='").Append(t("manuel_titre")).Append("'>\n")
         .Append("<p>").Append(t("manuel_aide")).Append("</p>\n");

        // Commands that the Manuel plan never names are not dropped. They go at the end under an
        // extra "manuel_autres" theme, with empty help text.
        HashSet<string> prevu = new HashSet<string>(p.Manuel.Select(x => x.Key));
        List<KeyValuePair<string, string>> plan = new List<KeyValuePair<string, string>>(p.Manuel);
        string[] reste = p.Commandes.Keys.Where(k => !prevu.Contains(k)).ToArray();
        // The label goes in unencoded, as the theme's title is encoded when written.
        if (reste.Length > 0) plan.Add(new KeyValuePair<string, string>("theme", texte("manuel_autres")));
        plan.AddRange(reste.Select(k => new KeyValuePair<string, string>(k, "")));

        HashSet<string> faites = new HashSet<string>();
        // dansTheme means a theme is open, dansRow means a column grid div is open inside it, and
        // dansColonne means a column is open. Every open tag is closed by a later theme, a later
        // column or the final cleanup.
        bool dansTheme = false, dansRow = false, dansColonne = false; int n = 0;
        foreach (KeyValuePair<string, string> e in plan)
        {
            if (e.Key == "theme")
            {
                if (dansColonne) b.Append("</details>\n");
                if (dansTheme) b.Append(dansRow ? "</div></details>\n" : "</details>\n");
                // n counts across themes and columns, so ids run code+1, code+2 and so on in plan
                // order. The script remembers open state by these ids, so reordering the plan
                // moves saved states onto other blocks.
                b.Append("<details class=theme id=").Append(code).Append(++n).Append("><summary>").Append(H(e.Value)).Append("</summary>\n");
                dansTheme = true; dansColonne = dansRow = false;
            }
            else if (e.Key == "note")
                b.Append("<p class=note>").Append(H(e.Value.Replace("{nom}", Reglages.Nom))).Append("</p>\n");
            else if (e.Key == "colonne" || !dansColonne)
            {
                if (dansColonne) b.Append("</details>\n");
                if (!dansRow) b.Append("<div class=colonnes>\n");
                dansRow = true;
                b.Append("<details class=colonne open id=").Append(code).Append(++n).Append("><summary>")
                 .Append(e.Key == "colonne" ? H(e.Value) : "…").Append("</summary>\n");
                dansColonne = true;
            }
            // faites stops a command named twice in the plan from being written twice; the marker
            // keys only produce a card if a command shares their name.
            if (p.Commandes.ContainsKey(e.Key) && faites.Add(e.Key)) Fiche(b, p.Commandes[e.Key], e.Value);
        }
        if (dansColonne) b.Append("</details>\n");
        if (dansTheme) b.Append(dansRow ? "</div></details>\n" : "</details>\n");
        b.Append("</section>\n");
    }

    private static void Fiche(StringBuilder b, Commande c, string aide)
    {
        // Help text is "description|argument". A command whose Chemin ends in "=" gets the
        // argument part in italics after each phrase, or "…" when there is none. Example: aide
        // "Sets the volume|level" gives "phrase level" with "Sets the volume" under it.
        string[] l = aide.Split('|'); string suite = c.Chemin.EndsWith("=") ? " <i>" + H(l.Length > 1 ? l[1].Trim() : "…") + "</i>" : "";
        string titre = "<b>" + H(c.Phrases[0]) + suite + "</b>" + (l[0].Trim() == "" ? "" : "<span>" + H(l[0].Trim()) + "</span>");
        // A single phrase makes a plain card; otherwise the first phrase is the summary and the
        // others, each with the same suffix, are listed inside.
        if (c.Phrases.Length == 1) { b.Append("<div class=c>").Append(titre).Append("</div>\n"); return; }
        b.Append("<details class=c><summary>").Append(titre).Append("</summary><ul>")
         .Append(string.Join("", c.Phrases.Skip(1).Select(x => "<li>" + H(x) + suite + "</li>").ToArray())).Append("</ul></details>\n");
    }

    private const string Modele = @"<!DOCTYPE html>
<html lang=@defaut><head><meta charset=utf-8><meta name=viewport content='width=device-width'><title>@nom</title>
<style>
body{margin:0;background:#0e1621;color:#e6edf3;font:16px/1.35 Verdana,Arial,sans-serif}
main{padding:0 14px 30px}
header{position:sticky;top:0;background:#0e1621;padding:8px 14px;border-bottom:1px solid #2b3b4e;z-index:1;display:flex;flex-wrap:wrap;gap:8px;align-items:center}
h1{margin:0 12px 0 0;font-size:1.3em;color:#6fd3ff}
p{margin:8px 0;color:#b4c3d1}
input,button,select{font:inherit;padding:5px 10px;border-radius:7px;border:1px solid #3d5570;background:#182433;color:inherit}
input{flex:0 1 300px;min-width:160px}
#langue{margin-left:auto}
button{cursor:pointer}button:hover{background:#243850}
summary{cursor:pointer}
section[hidden]{display:none}
.theme{margin:8px 0;background:#121d2a;border-radius:10px}
.theme>summary{padding:8px 14px;font-size:1.25em;font-weight:bold;color:#6fd3ff}
.theme>summary:hover{background:#1c2c40;border-radius:10px}
.colonnes{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,15.5em),1fr));gap:10px;padding:0 10px 10px;align-items:start}
.note{margin:0 14px 8px;color:#ffd479}
.colonne{background:#182636;border-radius:8px;overflow:hidden}
.colonne>summary{padding:6px 12px;font-weight:bold;color:#ffd479;background:#20334a}
.c{padding:5px 12px;border-top:1px solid #26384c}
.c>summary{list-style:none}.c>summary::-webkit-details-marker{display:none}
.c>summary:hover b{text-decoration:underline}
.c>summary b::after{content:' +';color:#5f7d9b}.c[open]>summary b::after{content:' \2212'}
.c b{display:block}
.c i{color:#8fe3a8;font-style:normal}
.c span{display:block;color:#a9bac9;font-size:.86em}
.c ul{margin:3px 0;padding-left:20px;color:#cfe3f5;font-size:.92em}
</style></head><body>
<header><h1></h1><input id=q type=search><button id=plus></button><button id=moins></button><button id=petit>A&minus;</button><button id=grand>A+</button><select id=langue>@langues</select></header>
<main>
@pages</main>
<script>
var e=function(i){return document.getElementById(i)},q=e('q'),choix=e('langue'),page,memoire={};
try{memoire=JSON.parse(localStorage.getItem('jarvis-manuel')||'{}')}catch(x){}
function garder(){try{localStorage.setItem('jarvis-manuel',JSON.stringify(memoire))}catch(x){}}
function tous(s,d){return [].slice.call((d||page).querySelectorAll(s))}
function simple(s){return s.toLowerCase().normalize('NFD').replace(/[̀-ͯ]/g,'').replace(/’/g,""'"")}
var blocs='.theme,.colonne';
function remettre(){tous(blocs).forEach(function(d){d.open=d.id in memoire?memoire[d.id]:d.className==='colonne'});tous('details.c').forEach(function(d){d.open=!!memoire.phrases})}
function langue(l){
 tous('section',document).forEach(function(s){s.hidden=s.lang!==l;if(s.lang===l)page=s});
 document.documentElement.lang=choix.value=l;
 var t=page.dataset;document.title=document.querySelector('h1').textContent=t.titre;
 q.placeholder=t.chercher;q.setAttribute('aria-label',t.chercher);e('plus').textContent=t.deplier;e('moins').textContent=t.replier;
 e('petit').title=t.petit;e('grand').title=t.grand;choix.title=t.langue;choix.setAttribute('aria-label',t.langue);
 remettre();if(q.value)chercher()}
function taille(n){memoire.taille=Math.max(11,Math.min(26,n));document.body.style.fontSize=memoire.taille+'px';garder()}
function chercher(){
 var m=simple(q.value.trim());
 tous('.c').forEach(function(c){c.style.display=simple(c.textContent).indexOf(m)>=0?'':'none'});
 tous(blocs).forEach(function(d){var vu=tous('.c',d).some(function(c){return c.style.display===''});d.style.display=vu?'':'none';if(m)d.open=vu});
 tous('.note').forEach(function(n){n.style.display=m?'none':''});
 if(!m)remettre()}
document.addEventListener('click',function(x){
 var s=x.target.closest&&x.target.closest('summary'),d=s&&s.parentNode;
 if(d&&d.id&&!q.value)setTimeout(function(){memoire[d.id]=d.open;garder()},50)});
function ouvrir(o){tous('.theme').forEach(function(d){d.open=memoire[d.id]=o});if(o)tous('.colonne').forEach(function(d){d.open=memoire[d.id]=true});
 memoire.phrases=o;tous('details.c').forEach(function(d){d.open=o});garder()}
e('plus').onclick=function(){ouvrir(true)};e('moins').onclick=function(){ouvrir(false)};
e('petit').onclick=function(){taille((memoire.taille||16)-1)};e('grand').onclick=function(){taille((memoire.taille||16)+1)};
q.oninput=chercher;choix.onchange=function(){memoire.langue=choix.value;garder();langue(choix.value)};
if(memoire.taille)taille(memoire.taille);
langue(tous('section',document).some(function(s){return s.lang===memoire.langue})?memoire.langue:'@defaut');
</script></body></html>";
}
