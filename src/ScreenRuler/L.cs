/*
 * Looks up user-interface texts by key in a static table, where each key maps to an array of
 * translations ordered like Languages, and picks the one for the current Lang. A missing
 * translation falls back to English, and a missing key comes back as the key itself, so a wrong
 * key shows on screen instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace ScreenRuler
{
    /// <summary>Tabulka textů: ke každému klíči text v pořadí jazyků z Languages (en, cs).</summary>
    internal static class L
    {
        /// <summary>
        /// This code is compared case-sensitively with the first item of each Languages entry; any
        /// code not found there, including a different casing such as "CS", yields English.
        /// </summary>
        public static string Lang { get; set; } = "en";

        /// <summary>
        /// Each entry pairs a language code with its display name. The entry's position is the
        /// index into every text array, and the entry at index 0 also serves as the fallback
        /// language.
        /// </summary>
        public static readonly string[][] Languages = { new[] { "en", "English" }, new[] { "cs", "Čeština" } };

        // text v aktuálním jazyce, jinak anglicky, jinak klíč
        public static string T(string key)
        {
            string[] t;
            // An unknown key is returned unchanged, so nothing here ever returns null for a
            // non-null key.
            if (!Texts.TryGetValue(key, out t)) return key;
            // The result is -1 when Lang matches no listed code.
            int i = Array.FindIndex(Languages, l => l[0] == Lang);
            // Index 0 and -1 both read t[0], as does a listed language whose index lies past the
            // end of a shorter text array. Example: Lang "cs" gives i = 1 and "Zrušit" for
            // "btn.cancel", while Lang "de" gives -1 and "Cancel".
            return i > 0 && i < t.Length ? t[i] : t[0];
        }

        /// <summary>
        /// Each key may appear only once, because the collection initializer calls Add, which
        /// throws on a repeat and so breaks the static initialization of the whole class. Texts
        /// holding {0}, {1} or {2} come back from T unformatted, so the markers are left for the
        /// caller to fill. Adding a language needs a new Languages entry plus one more string per
        /// key; any key left short shows English for that language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "app.name", new[] { "RowFocus", "RowFocus" } },
            { "about.version", new[] { "version {0}", "verze {0}" } },
            { "btn.cancel", new[] { "Cancel", "Zrušit" } },
            { "help", new[] {
                "Edge handles: move the pointer to the top edge of the screen to show the vertical ruler's handle, or to the left or right edge to show the horizontal ruler's handle. Click a handle to turn its ruler on or off over the window in front, drag it to move the ruler, right-click it for the settings.\nThe tray icon's menu turns the rulers and the spotlight on and off, opens the settings and exits. Closing this window keeps RowFocus running in the tray.",
                "Úchyty na okrajích: najeďte ukazatelem k hornímu okraji obrazovky a objeví se úchyt svislé lišty, u levého nebo pravého okraje úchyt vodorovné lišty. Kliknutím na úchyt lištu nad oknem v popředí zapnete nebo vypnete, tažením ji posunete, pravým tlačítkem otevřete nastavení.\nNabídka ikony v oznamovací oblasti zapíná a vypíná lišty i ztmavení okolí, otevírá nastavení a ukončuje program. Zavřením tohoto okna RowFocus neukončíte, běží dál v oznamovací oblasti." } },
            { "preview", new[] { "Preview", "Náhled" } },

            { "tray.settings", new[] { "Settings…", "Nastavení…" } },
            { "tray.h", new[] { "Horizontal ruler", "Vodorovná lišta" } },
            { "tray.v", new[] { "Vertical ruler", "Svislá lišta" } },
            { "tray.shade", new[] { "Spotlight", "Ztmavení okolí" } },
            { "tray.exit", new[] { "Exit", "Ukončit" } },

            { "msg.activateFirst", new[] { "Click into a window of another program first, then turn the ruler on.", "Nejdřív klikněte do okna jiného programu, pak lištu zapněte." } },
            { "msg.wrongProgram", new[] { "This profile's rulers work only in a window of {0}. Switch to that program first.", "Lišty tohoto profilu fungují jen v okně programu {0}. Nejdřív se do něj přepněte." } },
            { "msg.trayTitle", new[] { "RowFocus keeps running", "RowFocus běží dál" } },
            { "msg.trayText", new[] { "You'll find it in the notification area. Right-click its icon for the menu.", "Najdete ho v oznamovací oblasti. Nabídku otevřete pravým kliknutím na jeho ikonu." } },

            { "tab.general", new[] { "General", "Obecné" } },
            { "profile.default", new[] { "Default", "Výchozí" } },
            { "profile.defaultInfo", new[] { "The Default profile applies to every program that has no profile of its own.", "Výchozí profil platí pro všechny programy, které nemají vlastní profil." } },
            { "profile.name", new[] { "Name:", "Název:" } },
            { "profile.process", new[] { "Program:", "Program:" } },
            { "profile.pick", new[] { "Pick a window…", "Vybrat okno…" } },
            { "profile.add", new[] { "Add profile", "Přidat profil" } },
            { "profile.remove", new[] { "Remove profile", "Odebrat profil" } },
            { "profile.removeAsk", new[] { "Remove the profile \"{0}\"?", "Odebrat profil „{0}“?" } },
            { "profile.new", new[] { "New profile", "Nový profil" } },
            { "pick.title", new[] { "Pick a window", "Výběr okna" } },
            { "pick.hint", new[] { "Pick the window of the program this profile is for:", "Vyberte okno programu, pro který je profil určen:" } },

            { "col.h", new[] { "Horizontal ruler", "Vodorovná lišta" } },
            { "col.v", new[] { "Vertical ruler", "Svislá lišta" } },
            { "col.useH", new[] { "Use the horizontal ruler", "Používat vodorovnou lištu" } },
            { "col.useV", new[] { "Use the vertical ruler", "Používat svislou lištu" } },
            { "col.otherH", new[] { "the horizontal ruler", "vodorovné lišty" } },
            { "col.otherV", new[] { "the vertical ruler", "svislé lišty" } },
            { "col.copy", new[] { "Copy settings to", "Kopírovat nastavení do" } },
            { "col.width", new[] { "Thickness (px):", "Tloušťka (px):" } },
            { "col.opacity", new[] { "Opacity:", "Krytí:" } },
            { "col.color", new[] { "Colour:", "Barva:" } },
            { "col.mm", new[] { "mm ticks", "Milimetry" } },
            { "col.cm", new[] { "cm ticks", "Centimetry" } },
            { "col.numbers", new[] { "Numbers", "Čísla" } },
            { "col.center", new[] { "Centre line", "Středová čára" } },
            { "col.click", new[] { "Let clicks through to the window", "Propouštět kliknutí do okna pod lištou" } },
            { "col.showNow", new[] { "Show now", "Zobrazit nyní" } },
            { "col.overWindow", new[] { "Over:", "Nad oknem:" } },

            { "pro.group", new[] { "Pro features", "Funkce Pro" } },
            { "pro.locked", new[] { "needs a Pro licence", "vyžaduje licenci Pro" } },
            { "pro.shade", new[] { "Spotlight", "Ztmavit okolí" } },
            { "pro.shadeRow", new[] { "Row only", "Jen řádek" } },
            { "pro.shadeCross", new[] { "Row and column (cross)", "Řádek i sloupec (kříž)" } },
            { "pro.dim", new[] { "Dimming:", "Ztmavení:" } },
            { "pro.shadeColor", new[] { "Colour:", "Barva:" } },
            { "pro.hideRuler", new[] { "Hide the ruler itself", "Skrýt samotnou lištu" } },
            { "pro.followH", new[] { "Horizontal ruler follows the pointer", "Vodorovná lišta sleduje ukazatel myši" } },
            { "pro.followV", new[] { "Vertical ruler follows the pointer", "Svislá lišta sleduje ukazatel myši" } },
            { "pro.step", new[] { "Step of the arrow hotkeys (px):", "Krok zkratek se šipkami (px):" } },

            { "gen.language", new[] { "Language", "Jazyk" } },
            { "gen.calib", new[] { "Screen calibration (pixels per centimetre)", "Kalibrace obrazovky (pixelů na centimetr)" } },
            { "gen.monitor", new[] { "Monitor {0} ({1}×{2})", "Monitor {0} ({1}×{2})" } },
            { "gen.primary", new[] { "(primary)", "(hlavní)" } },
            { "gen.auto", new[] { "Auto", "Auto" } },
            { "gen.calibHint", new[] { "Hold a real ruler to the screen and adjust the value until the centimetres match.", "Přiložte k obrazovce skutečné pravítko a upravte hodnotu, až centimetry sedí." } },
            { "gen.hotkeys", new[] { "Global hotkeys", "Globální klávesové zkratky" } },
            { "gen.hotkeysOn", new[] { "Use global hotkeys", "Používat globální klávesové zkratky" } },
            { "gen.hotkeysBusy", new[] { "Already taken by another program:", "Tyto zkratky už používá jiný program:" } },
            { "hk.h", new[] { "horizontal ruler on/off", "vodorovná lišta zap./vyp." } },
            { "hk.v", new[] { "vertical ruler on/off", "svislá lišta zap./vyp." } },
            { "hk.shade", new[] { "spotlight on/off", "ztmavení okolí zap./vyp." } },
            { "hk.follow", new[] { "horizontal ruler follows the pointer on/off", "vodorovná lišta sleduje ukazatel zap./vyp." } },
            { "hk.updown", new[] { "move the horizontal ruler up / down by one step", "posun vodorovné lišty nahoru / dolů o krok" } },
            { "hk.leftright", new[] { "move the vertical ruler left / right by one step", "posun svislé lišty doleva / doprava o krok" } },

            { "lic.group", new[] { "Licence", "Licence" } },
            { "lic.active", new[] { "RowFocus Pro is active", "RowFocus Pro je aktivní" } },
            { "lic.details", new[] { "Serial number: {0}\nIssued: {1}\nLicensed to: {2}", "Sériové číslo: {0}\nVydáno: {1}\nDržitel: {2}" } },
            { "lic.remove", new[] { "Remove licence", "Odebrat licenci" } },
            { "lic.removeAsk", new[] { "Remove the licence from this computer? RowFocus goes back to the free version.", "Odebrat licenci z tohoto počítače? RowFocus se vrátí do bezplatné verze." } },
            { "lic.free", new[] { "Free version — Pro features are locked", "Bezplatná verze — funkce Pro jsou zamčené" } },
            { "lic.enter", new[] { "Licence key or activation link:", "Licenční klíč nebo aktivační odkaz:" } },
            { "lic.activate", new[] { "Activate", "Aktivovat" } },
            { "lic.paste", new[] { "Paste from clipboard", "Vložit ze schránky" } },
            { "lic.fromClip", new[] { "Key taken from the clipboard — click Activate.", "Klíč převzat ze schránky — klikněte na Aktivovat." } },
            { "lic.noClip", new[] { "The clipboard holds no licence key.", "Ve schránce není žádný licenční klíč." } },
            { "lic.bad", new[] { "This licence key is not valid. Check that you copied all of it.", "Tento licenční klíč není platný. Zkontrolujte, že jste ho zkopírovali celý." } },
            { "lic.revoked", new[] { "This licence key has been revoked and can't be activated.", "Tento licenční klíč byl zneplatněn a nelze ho aktivovat." } },
            { "lic.thanks", new[] { "Thank you! RowFocus Pro is now active.", "Děkujeme! RowFocus Pro je nyní aktivní." } },
            { "lic.replaceAsk", new[] { "Licence {0} is already active on this computer.\n\nReplace it with licence {1} (licensed to {2})?", "Na tomto počítači je už aktivní licence {0}.\n\nNahradit ji licencí {1} (držitel: {2})?" } },

            { "upd.group", new[] { "Updates", "Aktualizace" } },
            { "upd.auto", new[] { "Check for updates automatically", "Automaticky hledat aktualizace" } },
            { "upd.check", new[] { "Check for updates", "Hledat aktualizace" } },
            { "upd.checking", new[] { "Checking for updates…", "Hledám aktualizace…" } },
            { "upd.latest", new[] { "You have the latest version ({0}).", "Máte nejnovější verzi ({0})." } },
            { "upd.failed", new[] { "Update failed:", "Aktualizace se nezdařila:" } },
            { "upd.title", new[] { "RowFocus update", "Aktualizace RowFocus" } },
            { "upd.available", new[] { "RowFocus {0} is available (you have {1}).", "Je k dispozici RowFocus {0} (máte {1})." } },
            { "upd.whatsnew", new[] { "What's new:", "Co je nového:" } },
            { "upd.install", new[] { "Install now", "Nainstalovat" } },
            { "upd.later", new[] { "Later", "Později" } },
            { "upd.skip", new[] { "Skip this version", "Tuto verzi přeskočit" } },
            { "upd.downloading", new[] { "Downloading… {0} %", "Stahování… {0} %" } },
            { "upd.badFile", new[] { "The downloaded file is damaged (checksum mismatch).", "Stažený soubor je poškozený (nesouhlasí kontrolní součet)." } },
            { "upd.runFailed", new[] { "Couldn't start the installer: {0}", "Instalátor se nepodařilo spustit: {0}" } },
        };
    }
}
