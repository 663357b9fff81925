/*
 * Draws an in-game IMGUI editor, opened with a configured key during a match, for editing each
 * moon's interior weights, enemy and scrap lists and general numbers, plus moon/interior
 * categories. Update handles the toggle and Escape keys and cursor unlocking. Open rebuilds the
 * Model when needed and blocks the local player's input, and Close restores it. OnGUI draws a
 * scaled main window through DrawMain, which shows either the category screen or the moon list
 * with a tabbed detail panel. A modal add-item popup can sit over the main window. Moon edits only
 * change the Model's LevelData drafts and set Dirty until Save calls SaveAll. Category edits are
 * written at once through CategoryStore.Save. The shared fieldBuffers dictionary keeps typed
 * number text per key while a field has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LLLEditor
{
    // In-game editor window (opened with the toggle key during a match). No extra UI mods needed:
    // everything is plain IMGUI drawn on top of the game.
    internal class EditorWindow : MonoBehaviour
    {
        /// <summary>
        /// The order matters: DrawMoon casts the loop index into Tab and compares it with (int)tab,
        /// so these members must line up with TabNames, and index 0 (Interiors) is the only tab not
        /// marked read-only on locked moons.
        /// </summary>
        private enum Tab { Interiors, Inside, Daytime, Nighttime, Scrap, General }
        /// <summary>
        /// Chooses what DrawMain shows under the header: the moon list with its detail panel, or
        /// the categories screen.
        /// </summary>
        private enum Mode { Moons, Categories }

        /// <summary>
        /// Used for the accent textures in EnsureStyles, which fill selected tabs, selected list
        /// buttons, accent buttons and pressed buttons.
        /// </summary>
        private static readonly Color Accent = new Color(1f, 0.42f, 0.08f);

        /// <summary>
        /// IDs handed to GUI.Window and GUI.ModalWindow; they must differ from each other and stay
        /// the same every frame so IMGUI keeps the two windows apart.
        /// </summary>
        private const int MainWindowId = 1280068609;
        private const int PopupWindowId = 1280068610;

        /// <summary>
        /// Set between Open and Close. While it is false, OnGUI only draws the toast, and Update
        /// stops forcing the cursor visible.
        /// </summary>
        private bool open;
        /// <summary>
        /// Null until RebuildModel succeeds, and set back to null when Model.Build throws. DrawMain
        /// retries the build on each repaint while it stays null.
        /// </summary>
        private Model model;
        /// <summary>
        /// The moon shown in the detail panel and targeted by the popup. RebuildModel maps it onto
        /// the new model by its Level.
        /// </summary>
        private LevelData selected;
        /// <summary>
        /// Kept when switching moons, so the same tab opens on the next moon selected.
        /// </summary>
        private Tab tab = Tab.Interiors;
        private Mode mode = Mode.Moons;
        /// <summary>
        /// Stays at zero size until the first OnGUI, which centers it. It is held in scaled GUI
        /// units, not screen pixels.
        /// </summary>
        private Rect windowRect;
        private Vector2 moonScroll, contentScroll, popupScroll;
        /// <summary>
        /// Empty strings make Contains match every row, so lists start unfiltered.
        /// </summary>
        private string moonSearch = "", popupSearch = "", interiorSearch = "";
        private bool hideLockedMoons, hideLockedInteriors;
        /// <summary>
        /// When set, OnGUI draws the modal popup that adds entries to popupList of the selected
        /// moon.
        /// </summary>
        private bool popupOpen;
        private LevelList popupList;
        private Rect popupRect;
        /// <summary>
        /// Shown in the status bar until realtimeSinceStartup passes statusUntil. SetStatus sets
        /// both fields.
        /// </summary>
        private string status = "";
        private float statusUntil;
        /// <summary>
        /// First click on Discard only arms this flag; the Yes button that then appears does the
        /// actual discard.
        /// </summary>
        private bool confirmDiscard;
        /// <summary>
        /// Holds the in-progress text of each IntField while it has keyboard focus. Keys embed
        /// instance IDs, list names and row indexes, so every field keeps its own entry.
        /// </summary>
        private readonly Dictionary<string, string> fieldBuffers = new Dictionary<string, string>();

        // Categories screen
        private Category selectedCategory;
        /// <summary>
        /// Text of the rename field. It is copied into the category's name only when the trimmed
        /// text is non-empty, changed and not used by another category.
        /// </summary>
        private string categoryNameBuffer;
        private string newCategoryName = "";
        private string catMoonSearch = "", catInteriorSearch = "";
        private Vector2 catListScroll, catMoonScroll, catInteriorScroll;
        /// <summary>
        /// Arms the two-step delete on the detail panel. SwitchMode and SelectCategory clear it.
        /// </summary>
        private bool confirmDeleteCategory;
        /// <summary>
        /// Opens the row of per-category toggles under the selected moon's category bar. It stays
        /// set across moon changes.
        /// </summary>
        private bool editingMoonCategories;

        // Controller blocking while the editor is open.
        private PlayerControllerB controlledPlayer;
        /// <summary>
        /// Input flags the local player had just before Open. Close writes them back instead of
        /// forcing them off.
        /// </summary>
        private bool savedLook, savedMove, savedMenu;

        // Styles
        private bool stylesReady;
        /// <summary>
        /// Built lazily by EnsureStyles, since GUI.skin can only be read inside OnGUI.
        /// </summary>
        private GUIStyle sWindow, sPanel, sRow, sRowAlt, sTitle, sHeader, sLabel, sDim, sWarn, sOk,
                         sButton, sAccentButton, sMoonButton, sMoonSelected, sTab, sTabSelected,
                         sField, sToggle, sSmallButton, sCheck, sLockBanner, sWarnBold, sIcon, sToast,
                         sCheckRow, sLockBannerNeutral, sStatusBar;
        /// <summary>
        /// Generated in code by MagnifierIcon and drawn beside every search field.
        /// </summary>
        private Texture2D searchIcon;
        /// <summary>
        /// Message drawn at the bottom of the screen while the editor is closed, until toastUntil.
        /// </summary>
        private string toast = "";
        private float toastUntil;

        /// <summary>
        /// Only called once a model exists, so the Categories screen cannot open before content is
        /// loaded.
        /// </summary>
        private void DrawModeTabs()
        {
            GUILayout.Space(16);
            // The selected mode gets the accent tab style. Clicking goes through SwitchMode, so
            // focus and the delete confirmation reset.
            if (GUILayout.Button(L.T("Moons", "Luas"), mode == Mode.Moons ? sTabSelected : sTab, GUILayout.Width(90)))
            {
                SwitchMode(Mode.Moons);
            }
            if (GUILayout.Button(L.T("Categories", "Categorias"), mode == Mode.Categories ? sTabSelected : sTab, GUILayout.Width(110)))
            {
                SwitchMode(Mode.Categories);
            }
        }

        /// <summary>
        /// Dropping keyboardControl unfocuses any text field from the old screen. Any IntField
        /// buffer is then discarded the next time that field is drawn.
        /// </summary>
        private void SwitchMode(Mode m)
        {
            mode = m;
            confirmDeleteCategory = false;
            GUIUtility.keyboardControl = 0;
        }

        // === Screen: moon categories ===

        private void DrawCategories()
        {
            // The same list is used for drawing, the Contains check on the selection and the
            // duplicate-name check in DrawCategoryDetail.
            List<Category> cats = CategoryStore.All;

            GUILayout.BeginHorizontal();

            // Left column: category list + creation.
            GUILayout.BeginVertical(sPanel, GUILayout.Width(250), GUILayout.ExpandHeight(true));
            GUILayout.Label(L.T("Categories", "Categorias"), sHeader);
            // The help label uses the dim style, which wraps, so this long text fits the 250-wide
            // column.
            GUILayout.Label(L.T("Group moons and interiors (e.g. \"Industrial\") to enable several interiors on a moon at once.", "Agrupe luas e interiores (ex.: \"Industrial\") para ligar vários interiores numa lua de uma vez."), sDim);
            catListScroll = GUILayout.BeginScrollView(catListScroll);
            // The empty-state label is shown in the scroll area, above the loop, which draws
            // nothing in this case.
            if (cats.Count == 0)
            {
                GUILayout.Label(L.T("No categories yet.", "Nenhuma categoria ainda."), sDim);
            }
            foreach (Category c in cats)
            {
                // Second line of each list button, for example "3 moon(s)  •  2 interior(s)" for a
                // category with three moon ids and two interior ids.
                string sub = L.T(c.moons.Count + " moon(s)  •  " + c.interiors.Count + " interior(s)", c.moons.Count + " lua(s)  •  " + c.interiors.Count + " interior(es)");
                // The selected entry shows its plain name on the accent background; the others use
                // CategoryStore.Chip. The sub line is shrunk with a rich-text size tag.
                if (GUILayout.Button((c == selectedCategory ? c.name : CategoryStore.Chip(c)) + "\n<size=11>" + sub + "</size>", c == selectedCategory ? sMoonSelected : sMoonButton))
                {
                    SelectCategory(c);
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Label(L.T("New category", "Nova categoria"), sDim);
            GUILayout.BeginHorizontal();
            // Naming the control lets the Enter check below find out whether this field has focus.
            GUI.SetNextControlName("newCategory");
            // Input is capped at 30 characters, the same limit as the rename field.
            newCategoryName = GUILayout.TextField(newCategoryName, 30, sField);
            // Return only counts on a KeyDown event while "newCategory" has focus, so pressing
            // Enter in other fields never creates a category.
            bool createByEnter = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return && GUI.GetNameOfFocusedControl() == "newCategory";
            if (GUILayout.Button(L.T("Create", "Criar"), sAccentButton, GUILayout.Width(64)) || createByEnter)
            {
                // Create returns null on failure. The else branch tells a blank name apart from
                // the other case, which it reports as a duplicate.
                Category created = CategoryStore.Create(newCategoryName);
                if (created != null)
                {
                    SelectCategory(created);
                    // Cleared only on success, so a rejected name stays in the field for
                    // correction.
                    newCategoryName = "";
                    SetStatus(L.T("Category \"" + created.name + "\" created.", "Categoria \"" + created.name + "\" criada."));
                }
                else
                {
                    SetStatus(string.IsNullOrWhiteSpace(newCategoryName) ? L.T("Type a name for the category.", "Digite um nome para a categoria.") : L.T("A category with that name already exists.", "Já existe uma categoria com esse nome."));
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6);

            // Right column: the selected category.
            GUILayout.BeginVertical(sPanel, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // Also drops a selection that is no longer in the store, for example right after it
            // was deleted.
            if (selectedCategory == null || !cats.Contains(selectedCategory))
            {
                selectedCategory = null;
                GUILayout.FlexibleSpace();
                GUILayout.Label(L.T("Select or create a category on the left.", "Selecione ou crie uma categoria à esquerda."), sHeader);
                GUILayout.FlexibleSpace();
            }
            else
            {
                // The detail panel fills the right column and expands to take the remaining width.
                DrawCategoryDetail(selectedCategory);
            }
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Accepts null, which the delete path uses to clear the selection. Scroll positions and
        /// focus reset so the new category's lists start at the top.
        /// </summary>
        private void SelectCategory(Category c)
        {
            selectedCategory = c;
            // Seeds the rename field with the current name, or null, which DrawCategoryDetail
            // replaces with cat.name.
            categoryNameBuffer = c?.name;
            confirmDeleteCategory = false;
            catMoonScroll = catInteriorScroll = Vector2.zero;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Draws the rename and weight row, the apply buttons and two toggle lists of every loaded
        /// moon and interior. Each change is saved to CategoryStore on the frame it happens.
        /// </summary>
        private void DrawCategoryDetail(Category cat)
        {
            // Name and default weight.
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Name", "Nome"), sLabel, GUILayout.Width(50));
            // The rename field is capped at 30 characters, matching the new-category field.
            categoryNameBuffer = GUILayout.TextField(categoryNameBuffer ?? cat.name, 30, sField, GUILayout.Width(220));
            // Leading and trailing spaces never reach the stored name. Typing " Industrial "
            // stores "Industrial".
            string typedName = categoryNameBuffer.Trim();
            // The duplicate check ignores case and skips this category. Changing only the case of
            // its own name is allowed.
            bool nameTaken = CategoryStore.All.Any(c => c != cat && c.name.Equals(typedName, StringComparison.OrdinalIgnoreCase));
            // The rename is applied live on any frame where the text is valid and different. While
            // the text is empty or taken, the old name stays and a warning shows below.
            if (typedName.Length > 0 && !nameTaken && typedName != cat.name)
            {
                cat.name = typedName;
                CategoryStore.Save();
            }
            GUILayout.Space(16);
            GUILayout.Label(L.T("Default weight", "Peso padrão"), sLabel, GUILayout.Width(110));
            // The field key uses the category's position in the store. Values are clamped to
            // 1–999999, so the default weight can never be zero.
            int newWeight = IntField("catw_" + CategoryStore.All.IndexOf(cat), cat.weight, 70, 1, 999999);
            if (newWeight != cat.weight)
            {
                cat.weight = newWeight;
                CategoryStore.Save();
            }
            GUILayout.FlexibleSpace();
            // While armed, the Delete button is replaced by a question and Yes/No buttons.
            if (confirmDeleteCategory)
            {
                GUILayout.Label(L.T("Delete category?", "Excluir categoria?"), sWarn);
                if (GUILayout.Button(L.T("Yes", "Sim"), sSmallButton, GUILayout.Width(50)))
                {
                    // The status line reuses cat.name after deletion, since the object is still
                    // held locally.
                    CategoryStore.Delete(cat);
                    SetStatus(L.T("Category \"" + cat.name + "\" deleted (weights already applied to moons don't change).", "Categoria \"" + cat.name + "\" excluída (os pesos já aplicados nas luas não mudam)."));
                    SelectCategory(null);
                    // The row is closed before the early return. Skipping EndHorizontal would
                    // leave the layout groups unbalanced for the rest of the window.
                    GUILayout.EndHorizontal();
                    return;
                }
                if (GUILayout.Button(L.T("No", "Não"), sSmallButton, GUILayout.Width(50))) confirmDeleteCategory = false;
            }
            else if (GUILayout.Button(L.T("Delete", "Excluir"), sSmallButton, GUILayout.Width(70))) confirmDeleteCategory = true;
            GUILayout.EndHorizontal();
            // The warnings explain why the typed name is not taking effect. The stored name stays
            // at its last valid value.
            if (typedName.Length == 0) GUILayout.Label(L.T("The name can't be empty.", "O nome não pode ficar vazio."), sWarn);
            else if (nameTaken) GUILayout.Label(L.T("Another category already has that name.", "Já existe outra categoria com esse nome."), sWarn);

            GUILayout.Label(L.T("When applied, the category's interiors are enabled on the moon with the default weight. Interiors that were already enabled keep their weight.", "Ao aplicar, os interiores da categoria são ligados na lua com o peso padrão. Interiores que já estavam ligados mantêm o peso."), sDim);

            // Apply to moons.
            List<LevelData> moons = model.Levels.Where(cat.HasMoon).ToList();
            // Apply section: the buttons act on every loaded moon that this category contains.
            GUILayout.BeginHorizontal(sLockBannerNeutral);
            GUILayout.Label(L.T("Apply to the " + moons.Count + " moon(s) in this category:", "Aplicar nas " + moons.Count + " lua(s) desta categoria:"), sLabel);
            GUILayout.FlexibleSpace();
            // The apply buttons are disabled unless the category has at least one loaded moon and
            // at least one interior.
            GUI.enabled = moons.Count > 0 && cat.interiors.Count > 0;
            // Add leaves interiors outside the category alone. Replace (next line) also lets
            // ApplyCategories disable them on those moons.
            if (GUILayout.Button(L.T("Add interiors", "Adicionar interiores"), sButton)) ApplyToMoons(cat, moons, false);
            if (GUILayout.Button(L.T("Replace interiors", "Substituir interiores"), sButton)) ApplyToMoons(cat, moons, true);
            // GUI.enabled is global IMGUI state, so it is reset before the rest of the panel
            // draws.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(L.T("\"Replace\" also disables, on those moons, the interiors that aren't in the category.", "\"Substituir\" também desliga, nessas luas, os interiores que não estão na categoria."), sDim);

            // Lists: moons and interiors of the category.
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            // Counts only stored moon ids that match a loaded level. Ids of moons not currently
            // loaded are kept but not counted.
            int moonCount = cat.moons.Count(id => model.Levels.Any(l => l.Id == id));
            GUILayout.Label(L.T("Moons (" + moonCount + ")", "Luas (" + moonCount + ")"), sHeader);
            // Each list has its own search text and scroll position, separate from the moon-list
            // and interior-tab searches.
            catMoonSearch = SearchField("catMoonSearch", catMoonSearch);
            catMoonScroll = GUILayout.BeginScrollView(catMoonScroll);
            // Counts only rows that pass the search, so row colours keep alternating after
            // filtering.
            int i = 0;
            foreach (LevelData ld in model.Levels)
            {
                // A row is kept when either the moon name or its mod name contains the search
                // text, ignoring case.
                if (!Contains(ld.Name, catMoonSearch) && !Contains(ld.Mod, catMoonSearch)) continue;
                GUILayout.BeginHorizontal(i++ % 2 == 0 ? sRow : sRowAlt);
                bool wasOn = cat.HasMoon(ld);
                bool nowOn = GUILayout.Toggle(wasOn, " " + ld.Name + "  <size=11><color=#8a8a8a>" + ld.Mod + "</color></size>", sCheckRow);
                // Category membership is saved at once; it does not wait for the main Save button.
                if (nowOn != wasOn) { cat.SetMoon(ld, nowOn); CategoryStore.Save(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(6);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            // Same filtering of stored ids as for moons, checked against the loaded dungeons.
            int interiorCount = cat.interiors.Count(id => model.Dungeons.Any(d => d.Id == id));
            GUILayout.Label(L.T("Interiors (" + interiorCount + ")", "Interiores (" + interiorCount + ")"), sHeader);
            catInteriorSearch = SearchField("catInteriorSearch", catInteriorSearch);
            catInteriorScroll = GUILayout.BeginScrollView(catInteriorScroll);
            i = 0;
            foreach (DungeonData d in model.Dungeons)
            {
                if (!Contains(d.Name, catInteriorSearch) && !Contains(d.Mod, catInteriorSearch)) continue;
                GUILayout.BeginHorizontal(i++ % 2 == 0 ? sRow : sRowAlt);
                bool wasOn = cat.HasInterior(d);
                // Locked interiors can still be put in a category. They are only tagged, since
                // whether they apply is left to ApplyCategories, which reports skips.
                string locked = d.Editable ? "" : "  •  <color=#c98a3a>" + L.T("LOCKED", "BLOQUEADO") + "</color>";
                bool nowOn = GUILayout.Toggle(wasOn, " " + d.Name + "  <size=11><color=#8a8a8a>" + d.Mod + "</color>" + locked + "</size>", sCheckRow);
                // Like the moon toggles, membership changes are saved straight away.
                if (nowOn != wasOn) { cat.SetInterior(d, nowOn); CategoryStore.Save(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Runs ApplyCategories for this one category on each moon and sums the counts. The moon
        /// changes only live in drafts until Save.
        /// </summary>
        private void ApplyToMoons(Category cat, List<LevelData> moons, bool replace)
        {
            // Counts start at zero and accumulate: two moons reporting 3 and 2 added give 5 added
            // in total.
            ApplyResult total = default;
            foreach (LevelData ld in moons)
            {
                ApplyResult r = model.ApplyCategories(ld, new[] { cat }, replace);
                total.Added += r.Added; total.Removed += r.Removed; total.Skipped += r.Skipped;
            }
            // The summed result is put into the status through its string form.
            SetStatus(L.T(cat.name + " on " + moons.Count + " moon(s): " + total + ". Click Save to keep the changes.", cat.name + " em " + moons.Count + " lua(s): " + total + ". Clique em Salvar para gravar."));
        }

        // Category chips of the selected moon, with add / replace shortcuts.
        private void DrawMoonCategoryBar(LevelData ld)
        {
            // Every category whose moon set contains this moon.
            List<Category> cats = CategoryStore.Of(ld).ToList();
            GUILayout.BeginVertical(sLockBannerNeutral);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Categories:", "Categorias:"), sLabel, GUILayout.ExpandWidth(false));
            if (cats.Count == 0) GUILayout.Label(L.T("none", "nenhuma"), sDim, GUILayout.ExpandWidth(false));
            foreach (Category c in cats)
            {
                GUILayout.Label(CategoryStore.Chip(c), sLabel, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            // Add and Replace only show when the moon belongs to at least one category.
            if (cats.Count > 0)
            {
                // Applies all of the moon's categories together in one ApplyCategories call.
                if (GUILayout.Button(L.T("Add interiors", "Adicionar interiores"), sSmallButton)) ApplyToMoon(ld, cats, false);
                if (GUILayout.Button(L.T("Replace interiors", "Substituir interiores"), sSmallButton)) ApplyToMoon(ld, cats, true);
            }
            // The same button opens and closes the toggle row, and its label changes with the
            // state.
            if (GUILayout.Button(editingMoonCategories ? L.T("Close", "Fechar") : L.T("Edit categories", "Editar categorias"), sSmallButton))
            {
                editingMoonCategories = !editingMoonCategories;
            }
            GUILayout.EndHorizontal();

            if (editingMoonCategories)
            {
                // With no categories, only a hint shows, plus an empty row.
                if (CategoryStore.All.Count == 0)
                {
                    GUILayout.Label(L.T("No categories yet. Create them in the \"Categories\" screen (button at the top).", "Nenhuma categoria criada ainda. Crie na tela \"Categorias\" (botão no topo)."), sDim);
                }
                GUILayout.BeginHorizontal();
                int shown = 0;
                foreach (Category c in CategoryStore.All)
                {
                    // Wraps toggles five per row: before the 6th, 11th and later toggles the
                    // current row is closed and a new one begins. The shown > 0 check keeps the
                    // first row from being closed while empty.
                    if (shown > 0 && shown % 5 == 0) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    shown++;
                    bool wasOn = c.HasMoon(ld);
                    bool nowOn = GUILayout.Toggle(wasOn, " " + CategoryStore.Chip(c), sCheckRow, GUILayout.ExpandWidth(false));
                    // Membership change for this moon, saved at once like on the categories
                    // screen.
                    if (nowOn != wasOn) { c.SetMoon(ld, nowOn); CategoryStore.Save(); }
                    GUILayout.Space(12);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.Space(4);
        }

        /// <summary>
        /// Like ApplyToMoons, but with every category of a single moon, and reporting that moon's
        /// result.
        /// </summary>
        private void ApplyToMoon(LevelData ld, List<Category> cats, bool replace)
        {
            ApplyResult r = model.ApplyCategories(ld, cats, replace);
            SetStatus(L.T(ld.Name + ": " + r + ". Click Save to keep the changes.", ld.Name + ": " + r + ". Clique em Salvar para gravar."));
        }

        /// <summary>
        /// Returns "" for interiors in no category, otherwise two spaces and the chips joined by
        /// two spaces, ready to append to a label.
        /// </summary>
        private static string InteriorChips(DungeonData d)
        {
            List<Category> cats = CategoryStore.Of(d).ToList();
            return cats.Count == 0 ? "" : "  " + string.Join("  ", cats.Select(CategoryStore.Chip));
        }

        /// <summary>
        /// Rebuilt on each access so the labels follow the current language. The order must match
        /// the Tab enum.
        /// </summary>
        private static string[] TabNames =>
            new[] { L.T("Interiors", "Interiores"), L.T("Inside enemies", "Inimigos (dentro)"), L.T("Outside (day)", "Fora (dia)"),
                    L.T("Outside (night)", "Fora (noite)"), L.T("Scrap", "Sucata"), L.T("General", "Geral") };

        /// <summary>
        /// Runs every frame even while the window is closed, so the toggle key and the closed-state
        /// toast keep working.
        /// </summary>
        private void Update()
        {
            Keyboard kb = Keyboard.current;
            // With no keyboard device there is nothing to read, and the cursor override below is
            // skipped too.
            if (kb == null) return;

            // Closes itself when leaving the match.
            if (open && !InMatch) Close();

            // The key comes from the plugin config. Outside a match the press only shows a toast.
            if (kb[Plugin.ToggleKey.Value].wasPressedThisFrame)
            {
                if (open) Close();
                else if (InMatch) Open();
                else ShowToast(L.T("The Moon Editor only opens inside a match (host or join a lobby).", "O Editor de Luas só abre dentro de uma partida (hospede ou entre em um lobby)."));
            }
            else if (open && kb.escapeKey.wasPressedThisFrame)
            {
                // Escape closes the popup first. A second press closes the editor.
                if (popupOpen) popupOpen = false; else Close();
            }

            // Repeated every frame because other code can relock the cursor while the editor is
            // open.
            if (open)
            {
                // Player scripts keep forcing cursor lock, so unlock it every frame.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Rebuilds the model only when content is ready and the model is missing or its moon count
        /// differs from LLL's levels with a SelectableLevel. That way moons registered later show
        /// up, and unsaved drafts survive reopening otherwise.
        /// </summary>
        private void Open()
        {
            open = true;
            if (Model.ContentReady && (model == null || model.Levels.Count != PatchedContent.ExtendedLevels.Count(l => l?.SelectableLevel != null)))
            {
                RebuildModel();
            }
            // With no network manager or local player, the window still opens and no input is
            // blocked.
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null)
            {
                controlledPlayer = local;
                // The player's current flags are recorded before they are overridden, so Close
                // restores them as they were, even if already disabled.
                savedLook = local.disableLookInput;
                savedMove = local.disableMoveInput;
                local.disableLookInput = true;
                local.disableMoveInput = true;
                // The quick-menu flag is saved and set the same way, but only when the player has
                // a quick menu manager.
                if (local.quickMenuManager != null) { savedMenu = local.quickMenuManager.isMenuOpen; local.quickMenuManager.isMenuOpen = true; }
            }
        }

        /// <summary>
        /// Clears controlledPlayer before restoring, so a second Close, as from Update when leaving
        /// a match, leaves the player alone.
        /// </summary>
        private void Close()
        {
            open = false;
            popupOpen = false;
            GUIUtility.keyboardControl = 0;
            PlayerControllerB local = controlledPlayer;
            controlledPlayer = null;
            if (local == null) return;
            local.disableLookInput = savedLook;
            local.disableMoveInput = savedMove;
            if (local.quickMenuManager != null) local.quickMenuManager.isMenuOpen = savedMenu;
            // The cursor is relocked only when the quick menu was not open before and the player
            // is neither in the terminal nor dead. In those cases the game still needs a free
            // cursor.
            if (!savedMenu && !local.inTerminalMenu && !local.isPlayerDead)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        // Rebuilds the list of moons and restores the one being edited (or picks the first one).
        private void RebuildModel()
        {
            // A fresh build replaces every LevelData, so unsaved drafts are lost. The Discard
            // button relies on this.
            try
            {
                model = Model.Build();
                // The old selection is found again by its underlying Level object, since the
                // LevelData instance itself is new.
                selected = selected != null ? model.Levels.FirstOrDefault(l => l.Level == selected.Level) : null;
                if (selected == null) selected = model.Levels.FirstOrDefault();
            }
            catch (Exception e)
            {
                // On failure the model is cleared. DrawMain then retries the build on later
                // frames, and the error goes to the log and the status.
                model = null;
                Plugin.Log.LogError("Failed to read LethalLevelLoader content: " + e);
                SetStatus(L.T("Error reading LLL, see LogOutput.log", "Erro ao ler o LLL, veja o LogOutput.log"));
            }
        }

        /// <summary>
        /// A match is detected only by StartOfRound.Instance existing.
        /// </summary>
        private static bool InMatch => StartOfRound.Instance != null;

        /// <summary>
        /// Both timers use realtimeSinceStartup, so the toast and the status expire even when the
        /// game's time scale is changed or paused.
        /// </summary>
        private void ShowToast(string s) { toast = s; toastUntil = Time.realtimeSinceStartup + 3.5f; }
        private void SetStatus(string s) { status = s; statusUntil = Time.realtimeSinceStartup + 5f; }

        /// <summary>
        /// While closed, only the fading toast is drawn. While open, everything is drawn under a
        /// scale matrix, with layout done in scaled units.
        /// </summary>
        private void OnGUI()
        {
            if (!open)
            {
                if (Time.realtimeSinceStartup < toastUntil) DrawToast();
                return;
            }
            EnsureStyles();

            // Scale the whole UI (config UiScale) so on a big monitor the window doesn't shrink.
            float scale = Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 3f);
            Matrix4x4 priorMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float sw = Screen.width / scale, sh = Screen.height / scale;

            // First open only: the window takes 1150×720, or the screen minus 40 if smaller, and
            // is centered. In a 1920×1080 area that gives x=385, y=180.
            if (windowRect.width < 1f)
            {
                float w = Mathf.Min(1150f, sw - 40f), h = Mathf.Min(720f, sh - 40f);
                windowRect = new Rect((sw - w) / 2, (sh - h) / 2, w, h);
            }

            GUI.depth = -1000;
            // GUI.Window returns the rect after any dragging, so it is stored back each frame.
            windowRect = GUI.Window(MainWindowId, windowRect, DrawMain, GUIContent.none, sWindow);
            // The clamps keep at least 100 units of the window inside the screen horizontally and
            // its top edge at least 40 units above the bottom, so it can always be dragged back.
            windowRect.x = Mathf.Clamp(windowRect.x, -windowRect.width + 100, sw - 100);
            windowRect.y = Mathf.Clamp(windowRect.y, 0, sh - 40);

            if (popupOpen)
            {
                // The popup is recomputed every frame, centered over the main window 80 units
                // below its top, 520 wide and at most 560 tall, or the window height minus 100.
                popupRect = new Rect(windowRect.x + windowRect.width / 2 - 260, windowRect.y + 80, 520, Mathf.Min(560f, windowRect.height - 100));
                // Modal, so the main window ignores input while the popup is open.
                GUI.ModalWindow(PopupWindowId, popupRect, DrawPopup, GUIContent.none, sWindow);
            }

            // The matrix is restored so other IMGUI code drawn later is not scaled.
            GUI.matrix = priorMatrix;
        }

        /// <summary>
        /// Uses the same scale clamp as OnGUI so the toast size matches the editor.
        /// </summary>
        private void DrawToast()
        {
            EnsureStyles();
            float scale = Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 3f);
            Matrix4x4 priorMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float sw = Screen.width / scale, sh = Screen.height / scale;
            GUIContent c = new GUIContent(toast);
            Vector2 size = sToast.CalcSize(c);
            // Centered horizontally, 60 units above the bottom edge, sized to the text.
            Rect r = new Rect((sw - size.x) / 2, sh - size.y - 60, size.x, size.y);
            Color prior = GUI.color;
            // Fully opaque until the last half second, then it fades. With 0.25 s left, alpha is
            // 0.25/0.5 = 0.5.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01((toastUntil - Time.realtimeSinceStartup) / 0.5f));
            GUI.Label(r, c, sToast);
            GUI.color = prior;
            GUI.matrix = priorMatrix;
        }

        /// <summary>
        /// Window callback for the main window. It draws the header row, the host warning and the
        /// active screen, then the fixed status line.
        /// </summary>
        private void DrawMain(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("MOON EDITOR", "EDITOR DE LUAS") + "  <size=12><color=#999>LethalLevelLoader</color></size>", sTitle, GUILayout.ExpandWidth(false));
            // Mode tabs, Discard and Save only appear once a model exists.
            if (model != null) DrawModeTabs();
            GUILayout.FlexibleSpace();
            if (model != null)
            {
                // Read once so the button label and the enabled state agree within the frame.
                int dirty = model.DirtyCount;
                // Discard and Save (including Discard's Yes/No) are greyed out while nothing is
                // dirty.
                GUI.enabled = dirty > 0;
                if (confirmDiscard)
                {
                    GUILayout.Label(L.T("Discard everything?", "Descartar tudo?"), sWarn);
                    // Yes rebuilds the model, dropping every draft, and clears focus so open
                    // number fields drop their buffers.
                    if (GUILayout.Button(L.T("Yes", "Sim"), sSmallButton, GUILayout.Width(50))) { confirmDiscard = false; GUIUtility.keyboardControl = 0; RebuildModel(); SetStatus(L.T("Changes discarded.", "Alterações descartadas.")); }
                    if (GUILayout.Button(L.T("No", "Não"), sSmallButton, GUILayout.Width(50))) confirmDiscard = false;
                }
                else if (GUILayout.Button(L.T("Discard", "Descartar"), sButton, GUILayout.Width(100))) confirmDiscard = true;
                // The label shows the count of dirty moons, for example "Save (3)", or "Saved"
                // when none are pending.
                if (GUILayout.Button(dirty > 0 ? L.T("Save (" + dirty + ")", "Salvar (" + dirty + ")") : L.T("Saved", "Salvo"), sAccentButton, GUILayout.Width(120)))
                {
                    try
                    {
                        // SaveAll's return value is the count shown in the status. Exceptions go
                        // to the log instead of breaking the GUI.
                        int n = model.SaveAll();
                        SetStatus(L.T(n + " change(s) saved to LethalLevelLoader.cfg and applied.", n + " alteração(ões) salvas no LethalLevelLoader.cfg e aplicadas."));
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("Error while saving: " + e);
                        SetStatus(L.T("Error while saving, see LogOutput.log", "Erro ao salvar, veja o LogOutput.log"));
                    }
                }
                GUI.enabled = true;
            }
            GUILayout.Space(8);
            // The selected language gets the accent tab style; each button calls L.Set with its
            // own flag.
            if (GUILayout.Button("EN", L.Pt ? sTab : sTabSelected, GUILayout.Width(38))) L.Set(false);
            if (GUILayout.Button("PT", L.Pt ? sTabSelected : sTab, GUILayout.Width(38))) L.Set(true);
            GUILayout.Space(8);
            if (GUILayout.Button("X", sButton, GUILayout.Width(32))) { Close(); }
            GUILayout.EndHorizontal();

            // Clients are warned that their changes only apply in matches they host.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsHost)
            {
                // Shown to clients that are not the host.
                GUILayout.Label(L.T("You are not the host: changes are saved to your config, but they only apply in matches you host.", "Você não é o host: as mudanças são salvas no seu config, mas só valem nas partidas que você hospedar."), sWarn);
            }
            GUILayout.Space(4);

            // Before LLL finishes loading, only a message is shown. DragWindow with no rect makes
            // the whole window draggable in this state.
            if (!Model.ContentReady)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label(L.T("LethalLevelLoader is still loading the moons. Close and reopen the editor in a few seconds.", "O LethalLevelLoader ainda está carregando as luas. Feche e abra o editor de novo em alguns segundos."), sHeader);
                GUILayout.FlexibleSpace();
                GUI.DragWindow();
                return;
            }
            if (model == null)
            {
                // Retries the build. If it still fails, the window stays draggable and nothing
                // else is drawn.
                RebuildModel();
                if (model == null) { GUI.DragWindow(); return; }
            }

            if (mode == Mode.Categories)
            {
                DrawCategories();
            }
            else
            {
                GUILayout.BeginHorizontal();
                DrawMoonList();
                GUILayout.Space(6);
                GUILayout.BeginVertical(sPanel, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // No moon is drawn when the model has no levels.
                if (selected != null) DrawMoon(selected);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }

            // Reserve one line for the status so the window doesn't
            // grow/shrink when a message appears or disappears.
            GUILayout.Label(Time.realtimeSinceStartup < statusUntil ? status : "", sStatusBar);

            // Dragging only works from the top 30 units; the wide width covers any window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        /// <summary>
        /// Left column with every moon, a count of editable ones and the search and hide-locked
        /// filters. Clicking a row changes the selection.
        /// </summary>
        private void DrawMoonList()
        {
            GUILayout.BeginVertical(sPanel, GUILayout.Width(250), GUILayout.ExpandHeight(true));
            GUILayout.Label(L.T("Moons", "Luas"), sHeader);
            int editable = model.Levels.Count(l => l.Editable);
            GUILayout.Label(L.T(editable + " of " + model.Levels.Count + " editable", editable + " de " + model.Levels.Count + " editáveis"), sDim);
            moonSearch = SearchField("moonSearch", moonSearch);
            hideLockedMoons = GUILayout.Toggle(hideLockedMoons, L.T(" Hide locked", " Ocultar bloqueadas"), sCheck);
            moonScroll = GUILayout.BeginScrollView(moonScroll);
            foreach (LevelData ld in model.Levels)
            {
                if (!Contains(ld.Name, moonSearch) && !Contains(ld.Mod, moonSearch)) continue;
                // Hide-locked never hides the selected moon, so the highlighted entry stays in
                // view.
                if (hideLockedMoons && !ld.Editable && ld != selected) continue;
                bool sel = ld == selected;
                // Locked moons get grey names, except the selected one, which keeps plain text on
                // its accent background.
                string name = ld.Editable || sel ? ld.Name : "<color=#777>" + ld.Name + "</color>";
                string lockTag = L.T("LOCKED", "BLOQUEADA");
                // The LOCKED tag is orange except on the selected row.
                string tag = ld.Editable ? "" : sel ? "  •  " + lockTag : "  •  <color=#c98a3a>" + lockTag + "</color>";
                // Rows with unsaved edits start with an orange dot. The second line shows the mod
                // and the route price, for example "$550".
                string label = (ld.Dirty ? "<color=#ff8a3d>• </color>" : "") + name + "\n<size=11><color=#8a8a8a>" + ld.Mod + "  •  $" + ld.Level.RoutePrice + "</color>" + tag + "</size>";
                if (GUILayout.Button(label, ld == selected ? sMoonSelected : sMoonButton))
                {
                    selected = ld;
                    // A new moon starts its content at the top, and focus is cleared so no number
                    // field carries over.
                    contentScroll = Vector2.zero;
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws the moon header, with Undo while dirty, a lock banner for non-editable moons, the
        /// tab row and the active tab's content.
        /// </summary>
        private void DrawMoon(LevelData ld)
        {
            // Header
            GUILayout.BeginHorizontal();
            GUILayout.Label(ld.Name + "  <size=13><color=#8a8a8a>" + ld.Mod + "</color></size>", sTitle);
            GUILayout.FlexibleSpace();
            // LoadDraft reverts just this moon's draft. Focus is cleared so number fields show the
            // reverted values.
            if (ld.Dirty && GUILayout.Button(L.T("Undo this moon", "Desfazer nesta lua"), sSmallButton)) { model.LoadDraft(ld); GUIUtility.keyboardControl = 0; SetStatus(L.T("Changes to " + ld.Name + " undone.", "Alterações de " + ld.Name + " desfeitas.")); }
            GUILayout.EndHorizontal();

            if (!ld.Editable)
            {
                GUILayout.BeginVertical(sLockBanner);
                GUILayout.Label(L.T("LOCKED  <size=12>: enemies, scrap and general settings are shown read-only.</size>", "BLOQUEADA  <size=12>: inimigos, sucata e configurações gerais aparecem só para consulta.</size>"), sWarnBold);
                // LockReason is shown as given by the model.
                GUILayout.Label(ld.LockReason, sDim);
                GUILayout.Label(L.T("This moon's interiors can still be edited, because LLL stores that choice in each interior's config.", "Os interiores desta lua continuam editáveis, porque o LLL guarda essa escolha no config de cada interior."), sDim);
                GUILayout.EndVertical();
                GUILayout.Space(4);
            }

            // Tabs
            GUILayout.BeginHorizontal();
            string[] names = TabNames;
            for (int t = 0; t < names.Length; t++)
            {
                // Tabs other than Interiors get a read-only suffix on locked moons. The content is
                // still shown, only disabled.
                if (GUILayout.Button(!ld.Editable && t != 0 ? names[t] + L.T(" (read-only)", " (leitura)") : names[t], (int)tab == t ? sTabSelected : sTab))
                {
                    tab = (Tab)t;
                    contentScroll = Vector2.zero;
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            switch (tab)
            {
                case Tab.Interiors: DrawInteriors(ld); break;
                // Each list tab passes the matching power value from the draft; DrawWeightedList
                // writes edits back to the same field.
                case Tab.Inside: DrawWeightedList(ld, LevelList.Inside, L.T("Enemies that spawn inside the interior.", "Inimigos que nascem dentro do interior."), ld.DPowerInside, L.T("Max power", "Poder máx.")); break;
                case Tab.Daytime: DrawWeightedList(ld, LevelList.Daytime, L.T("Outside enemies that spawn during the day (bees, birds...).", "Inimigos de fora que nascem durante o dia (abelhas, pássaros...)."), ld.DPowerDay, L.T("Max power", "Poder máx.")); break;
                case Tab.Nighttime: DrawWeightedList(ld, LevelList.Nighttime, L.T("Outside enemies that spawn at night (Eyeless Dog, Giant...).", "Inimigos de fora que nascem à noite (Eyeless Dog, Giant...)."), ld.DPowerNight, L.T("Max power", "Poder máx.")); break;
                // Scrap has no power field: -1 and a null label make DrawWeightedList skip it.
                case Tab.Scrap: DrawWeightedList(ld, LevelList.Scrap, L.T("Scrap items that can appear inside the interior.", "Itens de sucata que podem aparecer no interior."), -1, null); break;
                case Tab.General: DrawGeneral(ld); break;
            }
        }

        /// <summary>
        /// One row per interior for this moon, with an enable checkbox, slider, typed weight and
        /// share of the total effective weight. Rows also explain when a rule outside this moon's
        /// manual weight sets the result.
        /// </summary>
        private void DrawInteriors(LevelData ld)
        {
            GUILayout.Label(L.T("Check which interiors can generate on this moon. The weight sets their relative chance.", "Marque quais interiores podem ser gerados nesta lua. O peso define a chance relativa entre eles."), sDim);
            DrawMoonCategoryBar(ld);
            GUILayout.BeginHorizontal();
            interiorSearch = SearchField("interiorSearch", interiorSearch);
            hideLockedInteriors = GUILayout.Toggle(hideLockedInteriors, L.T(" Hide locked", " Ocultar bloqueados"), sCheck, GUILayout.Width(160));
            GUILayout.EndHorizontal();
            // The total covers every interior, not just the filtered ones, so percentages do not
            // change while searching.
            int total = model.Dungeons.Sum(d => d.EffectiveWeight(ld));

            contentScroll = GUILayout.BeginScrollView(contentScroll);
            int i = 0;
            foreach (DungeonData d in model.Dungeons)
            {
                if (!Contains(d.Name, interiorSearch) && !Contains(d.Mod, interiorSearch)) continue;
                if (hideLockedInteriors && !d.Editable) continue;
                // The interior's effective weight on this moon is the larger of its manual
                // per-moon weight and any other rule's weight. For example, manual 50 with a tag
                // rule of 200 gives 200.
                int w = d.ManualWeight(ld);
                int other = d.OtherRuleWeight(ld);
                int eff = Math.Max(w, other);
                GUILayout.BeginVertical(i++ % 2 == 0 ? sRow : sRowAlt);
                GUILayout.BeginHorizontal();
                // Locked interiors are drawn disabled, so their checkbox, slider and field ignore
                // input.
                GUI.enabled = d.Editable;
                bool on = GUILayout.Toggle(w > 0, "", sToggle, GUILayout.Width(22));
                // Ticking sets the manual weight to 100, unticking sets it to 0. The checkbox
                // shows only the manual weight, not the effective one.
                if (on != (w > 0)) d.SetManualWeight(ld, on ? 100 : 0);
                GUILayout.Label(d.Editable
                    ? d.Name + "\n<size=11><color=#8a8a8a>" + d.Mod + "</color>" + InteriorChips(d) + "</size>"
                    : "<color=#777>" + d.Name + "</color>\n<size=11><color=#8a8a8a>" + d.Mod + "</color>  •  <color=#c98a3a>" + L.T("LOCKED", "BLOQUEADO") + "</color>" + InteriorChips(d) + "</size>", sLabel, GUILayout.Width(230));
                // The slider normally runs 0–1000 but stretches to the current weight when larger.
                // A typed 5000 then sits at the end instead of being pulled down to 1000.
                float max = Mathf.Max(1000f, w);
                int slider = Mathf.RoundToInt(GUILayout.HorizontalSlider(w, 0f, max, GUILayout.ExpandWidth(true)));
                // w is updated so the number field below shows the slider's new value in the same
                // frame.
                if (slider != w) { d.SetManualWeight(ld, slider); w = slider; }
                // The key joins the interior's and the moon's instance IDs, so each pair has its
                // own text buffer.
                int typed = IntField("dw_" + d.Flow.GetInstanceID() + "_" + ld.Level.GetInstanceID(), w, 70, 0, 999999);
                if (typed != w) d.SetManualWeight(ld, typed);
                // The share uses the effective weight. For example, 200 out of a total of 800
                // shows "25%", and zero shows a dash.
                GUILayout.Label(total > 0 && eff > 0 ? (100f * eff / total).ToString("0.#") + "%" : "—", sLabel, GUILayout.Width(55));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Say which rule takes priority so the user knows why changing this moon's weight won't matter.
                if (!d.Editable)
                {
                    // Locked rows explain why and, when the interior still appears, with which
                    // weight.
                    GUILayout.Label(d.LockReason + (eff > 0 ? L.T(" It currently appears on this moon with weight " + eff + ".", " Hoje ele aparece nesta lua com peso " + eff + ".") : ""), sDim);
                }
                else if (other > w)
                {
                    GUILayout.BeginHorizontal();
                    // When only a non-editable author or weather rule beats the manual weight, no
                    // conversion is offered. Otherwise the warning names the automatic rules and
                    // offers a conversion.
                    bool authorRuleWins = d.LockedRuleWeight(ld) > w && !(d.ConfigurableRuleWeight(ld) > w);
                    GUILayout.Label(authorRuleWins
                        ? L.T("(!) Appears with weight " + other + " due to an author rule (author/weather) that LLL doesn't let you edit.", "(!) Aparece com peso " + other + " por regra do autor (autor/clima) que o LLL não deixa editar.")
                        : L.T("(!) Also appears with weight " + other + " due to an automatic rule (tag, route price or mod name).", "(!) Também aparece com peso " + other + " por regra automática (tag, preço da rota ou nome do mod)."), sWarn);
                    if (!authorRuleWins && GUILayout.Button(L.T("Convert rules to per-moon weights", "Converter regras em pesos por lua"), sSmallButton, GUILayout.Width(240)))
                    {
                        // Applies to the interior as a whole, not only this moon.
                        model.ConvertRulesToManual(d);
                        SetStatus(L.T(d.Name + ": automatic rules converted to manual per-moon weights.", d.Name + ": regras automáticas convertidas em pesos manuais por lua."));
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Shared by the three enemy tabs and the scrap tab. It edits the moon's list in place,
        /// marking the moon dirty on each change, with an optional power field and an add button
        /// that opens the popup.
        /// </summary>
        private void DrawWeightedList(LevelData ld, LevelList which, string help, int power, string powerLabel)
        {
            // The returned list is edited directly; edits reach the draft without copying back.
            List<Weighted> list = ld.GetList(which);

            GUILayout.BeginHorizontal();
            GUILayout.Label(help, sDim);
            GUILayout.FlexibleSpace();
            GUI.enabled = ld.Editable;
            if (powerLabel != null)
            {
                GUILayout.Label(powerLabel, sLabel, GUILayout.Width(80));
                // Power is clamped to 0–9999. Since Scrap passes a null label, the else branch
                // only ever receives the night list.
                int typed = IntField("pw_" + which + "_" + ld.Level.GetInstanceID(), power, 60, 0, 9999);
                if (typed != power)
                {
                    if (which == LevelList.Inside) ld.DPowerInside = typed;
                    else if (which == LevelList.Daytime) ld.DPowerDay = typed;
                    else ld.DPowerNight = typed;
                    ld.Dirty = true;
                }
            }
            string addLabel = which == LevelList.Scrap ? L.T("+ Add item", "+ Adicionar item") : L.T("+ Add enemy", "+ Adicionar inimigo");
            // The add button is hidden on locked moons. The popup search and scroll reset on each
            // open.
            if (ld.Editable && GUILayout.Button(addLabel, sAccentButton, GUILayout.Width(170)))
            {
                popupOpen = true;
                popupList = which;
                popupSearch = "";
                popupScroll = Vector2.zero;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            // The sum is taken before this frame's edits, so percentages reflect the values at the
            // start of the frame.
            int total = list.Sum(w => w.Rarity);
            contentScroll = GUILayout.BeginScrollView(contentScroll);
            GUI.enabled = ld.Editable;
            if (list.Count == 0)
            {
                GUILayout.Label(L.T("Empty list: nothing will spawn here.", "Lista vazia: nada vai nascer aqui."), sDim);
            }
            Weighted remove = null;
            for (int i = 0; i < list.Count; i++)
            {
                Weighted w = list[i];
                GUILayout.BeginHorizontal(i % 2 == 0 ? sRow : sRowAlt);
                GUILayout.Label(w.Name + "\n<size=11><color=#8a8a8a>" + w.Mod + "</color></size>", sLabel, GUILayout.Width(230));
                // Rarity sliders are fixed at 0–100, and the typed field clamps to the same range.
                int slider = Mathf.RoundToInt(GUILayout.HorizontalSlider(w.Rarity, 0f, 100f, GUILayout.ExpandWidth(true)));
                if (slider != w.Rarity) { w.Rarity = slider; ld.Dirty = true; }
                // The key includes the row index, so removing a row shifts which buffer a row
                // would use.
                int typed = IntField("wl_" + which + "_" + ld.Level.GetInstanceID() + "_" + i, w.Rarity, 50, 0, 100);
                if (typed != w.Rarity) { w.Rarity = typed; ld.Dirty = true; }
                // For example, rarities 25, 25 and 50 show 25%, 25% and 50%; a zero rarity shows a
                // dash.
                GUILayout.Label(total > 0 && w.Rarity > 0 ? (100f * w.Rarity / total).ToString("0.#") + "%" : "—", sLabel, GUILayout.Width(55));
                // Removal waits until after the loop so the list is not changed while it is being
                // iterated.
                if (GUILayout.Button("X", sSmallButton, GUILayout.Width(28))) remove = w;
                GUILayout.EndHorizontal();
            }
            if (remove != null)
            {
                list.Remove(remove);
                ld.Dirty = true;
                // All buffers are dropped because the index-based keys would now point at
                // different rows.
                fieldBuffers.Clear();
            }
            GUI.enabled = true;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Popup callback: lists candidates from the model's scrap or enemy pool that are not yet
        /// in the target list, and adds one on click.
        /// </summary>
        private void DrawPopup(int id)
        {
            LevelData ld = selected;
            // If the selection vanished, for example after a failed rebuild, the popup just
            // closes.
            if (ld == null) { popupOpen = false; return; }
            List<Weighted> list = ld.GetList(popupList);
            bool scrap = popupList == LevelList.Scrap;
            List<Candidate> pool = scrap ? model.ScrapItems : model.Enemies;

            GUILayout.BeginHorizontal();
            GUILayout.Label(scrap ? L.T("Add scrap item", "Adicionar item de sucata") : L.T("Add enemy", "Adicionar inimigo"), sTitle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", sButton, GUILayout.Width(32))) popupOpen = false;
            GUILayout.EndHorizontal();

            popupSearch = SearchField("popupSearch", popupSearch);
            popupScroll = GUILayout.BeginScrollView(popupScroll);
            int shown = 0;
            foreach (Candidate c in pool)
            {
                // Candidates already in the list are hidden, matched by name ignoring case, so the
                // same entry cannot be added twice.
                if (list.Any(w => w.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))) continue;
                if (!Contains(c.Name, popupSearch) && !Contains(c.Mod, popupSearch)) continue;
                string label = c.Name + "   <size=11><color=#8a8a8a>" + c.Mod + "  •  " + c.Hint + "</color></size>";
                shown++;
                if (GUILayout.Button(label, sMoonButton))
                {
                    // New scrap entries start at rarity 20 and enemies at 25. The popup stays
                    // open, and the added entry drops out of it on the next frame.
                    list.Add(new Weighted(c.Name, scrap ? 20 : 25, c.Mod));
                    ld.Dirty = true;
                    SetStatus(L.T(c.Name + " added to " + ld.Name + ".", c.Name + " adicionado a " + ld.Name + "."));
                }
            }
            // Also shown when every candidate is already in the list.
            if (shown == 0) GUILayout.Label(L.T("Nothing found.", "Nada encontrado."), sDim);
            GUILayout.EndScrollView();
            GUILayout.Label(L.T("Click to add (you can add several). ESC closes.", "Clique para adicionar (pode adicionar vários). ESC fecha."), sDim);
        }

        /// <summary>
        /// Plain number fields for route price, scrap counts and values, and the three enemy power
        /// caps. Each one writes straight into the draft through LabeledInt.
        /// </summary>
        private void DrawGeneral(LevelData ld)
        {
            contentScroll = GUILayout.BeginScrollView(contentScroll);
            GUI.enabled = ld.Editable;
            // The level's instance ID goes into every key so fields of different moons never share
            // buffers.
            int m = ld.Level.GetInstanceID();
            ld.DRoutePrice = LabeledInt(L.T("Route price (credits)", "Preço da rota (créditos)"), "g_rp_" + m, ld.DRoutePrice, 0, 99999, ld);
            GUILayout.Space(8);
            GUILayout.Label(L.T("Scrap", "Sucata"), sHeader);
            ld.DMinScrap = LabeledInt(L.T("Minimum item count", "Quantidade mínima de itens"), "g_mins_" + m, ld.DMinScrap, 0, 999, ld);
            ld.DMaxScrap = LabeledInt(L.T("Maximum item count", "Quantidade máxima de itens"), "g_maxs_" + m, ld.DMaxScrap, 0, 999, ld);
            ld.DMinValue = LabeledInt(L.T("Minimum total value", "Valor total mínimo"), "g_minv_" + m, ld.DMinValue, 0, 99999, ld);
            ld.DMaxValue = LabeledInt(L.T("Maximum total value", "Valor total máximo"), "g_maxv_" + m, ld.DMaxValue, 0, 99999, ld);
            // Only a warning; inverted ranges are still kept in the draft.
            if (ld.DMinScrap > ld.DMaxScrap || ld.DMinValue > ld.DMaxValue)
            {
                GUILayout.Label(L.T("(!) The minimum is greater than the maximum.", "(!) O mínimo está maior que o máximo."), sWarn);
            }
            GUILayout.Space(8);
            GUILayout.Label(L.T("Maximum enemy power", "Poder máximo de inimigos"), sHeader);
            // These are the same draft fields as the power boxes on the enemy tabs, so both places
            // show one value.
            ld.DPowerInside = LabeledInt(L.T("Inside", "Dentro"), "g_pi_" + m, ld.DPowerInside, 0, 9999, ld);
            ld.DPowerDay = LabeledInt(L.T("Outside, daytime", "Fora, de dia"), "g_pd_" + m, ld.DPowerDay, 0, 9999, ld);
            ld.DPowerNight = LabeledInt(L.T("Outside, nighttime", "Fora, à noite"), "g_pn_" + m, ld.DPowerNight, 0, 9999, ld);
            GUI.enabled = true;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws a labeled IntField row and marks the moon dirty when the value changed. The caller
        /// assigns the result back.
        /// </summary>
        private int LabeledInt(string label, string key, int value, int min, int max, LevelData ld)
        {
            GUILayout.BeginHorizontal(sRow);
            GUILayout.Label(label, sLabel, GUILayout.Width(260));
            int v = IntField(key, value, 90, min, max);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (v != value) ld.Dirty = true;
            return v;
        }

        // Editable number field which keeps in-progress text while focused (so it doesn't fight the typing).
        private int IntField(string key, int value, float width, int min, int max)
        {
            // While a buffer exists it is shown instead of the value, so partial input like "" or
            // "12" survives between frames.
            string buffer = fieldBuffers.TryGetValue(key, out string b) ? b : value.ToString();
            GUI.SetNextControlName(key);
            // Text is capped at 7 characters, enough for 999999.
            string typed = GUILayout.TextField(buffer, 7, sField, GUILayout.Width(width));
            // While focused, the text is buffered and parsed. Unparseable text returns the old
            // value; otherwise it is clamped. Typing 1500 into a 0–999 field returns 999, though
            // the text still reads 1500 until focus leaves.
            if (GUI.GetNameOfFocusedControl() == key)
            {
                fieldBuffers[key] = typed;
                return int.TryParse(typed, out int parsed) ? Mathf.Clamp(parsed, min, max) : value;
            }
            // Once unfocused, the buffer is dropped so the field shows the current value again.
            fieldBuffers.Remove(key);
            return value;
        }

        /// <summary>
        /// The key names the text field; the X button beside it appears only when text is present
        /// and clears it.
        /// </summary>
        private string SearchField(string key, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(searchIcon, sIcon, GUILayout.Width(22), GUILayout.Height(26));
            GUI.SetNextControlName(key);
            // A null value is treated as empty, and input is capped at 40 characters.
            value = GUILayout.TextField(value ?? "", 40, sField);
            if (value.Length > 0 && GUILayout.Button("X", sSmallButton, GUILayout.Width(26))) value = "";
            GUILayout.EndHorizontal();
            return value;
        }

        private static bool Contains(string text, string search)
        {
            // An empty search matches everything. A null text only fails when there is a search
            // term. Matching is a case-insensitive substring test.
            return string.IsNullOrEmpty(search) || (text != null && text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Magnifying glass drawn in code (no icon file needed).
        private static Texture2D MagnifierIcon(Color color)
        {
            // A 32×32 texture with bilinear filtering, marked HideAndDontSave like the other
            // generated textures.
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            // Ring centre (13,19), radius 8, half-thickness 1.6, and handle half-width 2.2, all in
            // pixels.
            const float cx = 13f, cy = 19f, r = 8f, ring = 1.6f, tw = 2.2f;
            // The handle starts 9.6 pixels from the centre along (1,-1), just outside the ring,
            // and runs to (27,5). SetPixel's y axis starts at the bottom, so the handle points
            // down-right.
            Vector2 tip = new Vector2(cx, cy) + new Vector2(1f, -1f).normalized * 9.6f;
            Vector2 tail = new Vector2(27f, 5f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // Signed distance to the ring band: negative inside the band, positive
                    // outside.
                    float ringDist = Mathf.Abs(Vector2.Distance(p, new Vector2(cx, cy)) - r) - ring;
                    float handleDist = DistanceToSegment(p, tip, tail) - tw;
                    // The nearer of the two shapes sets the alpha, giving a one-pixel soft edge. A
                    // distance of -0.5 or less is fully opaque, and 0.5 or more is transparent.
                    float coverage = Mathf.Clamp01(0.5f - Mathf.Min(ringDist, handleDist));
                    t.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * coverage));
                }
            }
            t.Apply();
            return t;
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The projection onto the segment is clamped to 0–1, so points past either end measure
            // to that endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        private static Texture2D Tex(Color c)
        {
            // A 1×1 texture; styles stretch it into a flat colour background.
            Texture2D t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Rebuilds every style and texture the first time, and again whenever the window
        /// background reads as null. Destroyed Unity objects compare equal to null, so this also
        /// covers textures Unity has destroyed.
        /// </summary>
        private void EnsureStyles()
        {
            if (stylesReady && sWindow?.normal.background != null) return;
            // Set before building, so the check above is what triggers any later rebuild.
            stylesReady = true;

            Texture2D winBg = Tex(new Color(0.07f, 0.07f, 0.08f, 0.97f));
            Texture2D panelBg = Tex(new Color(0.11f, 0.11f, 0.13f, 1f));
            Texture2D rowBg = Tex(new Color(0.14f, 0.14f, 0.16f, 1f));
            Texture2D rowBg2 = Tex(new Color(0.12f, 0.12f, 0.14f, 1f));
            Texture2D btn = Tex(new Color(0.19f, 0.19f, 0.22f, 1f));
            Texture2D btnHover = Tex(new Color(0.26f, 0.26f, 0.30f, 1f));
            Texture2D accent = Tex(Accent);
            Texture2D accentHover = Tex(new Color(1f, 0.55f, 0.25f));
            Texture2D field = Tex(new Color(0.05f, 0.05f, 0.06f, 1f));

            Color text = new Color(0.92f, 0.92f, 0.92f);

            sWindow = new GUIStyle(GUI.skin.window) { padding = new RectOffset(12, 12, 10, 12) };
            // Normal and onNormal share the same background so the window looks the same focused
            // or not.
            sWindow.normal.background = sWindow.onNormal.background = winBg;

            sPanel = new GUIStyle(GUI.skin.box) { padding = new RectOffset(8, 8, 8, 8), margin = new RectOffset(0, 0, 0, 0) };
            sPanel.normal.background = panelBg;

            sRow = new GUIStyle() { padding = new RectOffset(6, 6, 4, 4), margin = new RectOffset(0, 0, 1, 1) };
            sRow.normal.background = rowBg;
            // The alternating rows differ only in their background shade.
            sRowAlt = new GUIStyle(sRow); sRowAlt.normal.background = rowBg2;

            // Base label style that the others copy. Rich text is on so the colour and size tags
            // in labels render.
            sLabel = new GUIStyle(GUI.skin.label) { richText = true, fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            sLabel.normal.textColor = text;

            sTitle = new GUIStyle(sLabel) { fontSize = 18, fontStyle = FontStyle.Bold };
            sHeader = new GUIStyle(sLabel) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = true };
            // The dim style wraps, which is why it carries the long help texts.
            sDim = new GUIStyle(sLabel) { fontSize = 12, wordWrap = true };
            sDim.normal.textColor = new Color(0.6f, 0.6f, 0.6f);
            sWarn = new GUIStyle(sDim); sWarn.normal.textColor = new Color(1f, 0.75f, 0.3f);
            sOk = new GUIStyle(sDim); sOk.normal.textColor = new Color(0.5f, 0.9f, 0.5f);

            sButton = new GUIStyle(GUI.skin.button) { richText = true, fontSize = 14, padding = new RectOffset(10, 10, 6, 6) };
            // Pressed buttons flash in the accent colour.
            sButton.normal.background = btn; sButton.hover.background = btnHover; sButton.active.background = accent;
            sButton.normal.textColor = sButton.hover.textColor = sButton.active.textColor = text;
            sSmallButton = new GUIStyle(sButton) { fontSize = 12, padding = new RectOffset(6, 6, 3, 3) };

            sAccentButton = new GUIStyle(sButton) { fontStyle = FontStyle.Bold };
            sAccentButton.normal.background = accent; sAccentButton.hover.background = accentHover;
            // Accent buttons get black text to stay readable on the orange background.
            sAccentButton.normal.textColor = sAccentButton.hover.textColor = Color.black;

            sMoonButton = new GUIStyle(sButton) { alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 1, 1) };
            sMoonButton.normal.background = rowBg;
            // Hover keeps the accent background, so the selected row does not change colour under
            // the mouse.
            sMoonSelected = new GUIStyle(sMoonButton); sMoonSelected.normal.background = sMoonSelected.hover.background = accent;
            sMoonSelected.normal.textColor = sMoonSelected.hover.textColor = Color.black;

            sTab = new GUIStyle(sButton) { fontSize = 13 };
            sTabSelected = new GUIStyle(sTab) { fontStyle = FontStyle.Bold };
            sTabSelected.normal.background = sTabSelected.hover.background = accent;
            sTabSelected.normal.textColor = sTabSelected.hover.textColor = Color.black;

            sField = new GUIStyle(GUI.skin.textField) { fontSize = 14, padding = new RectOffset(6, 6, 4, 4) };
            // The same dark background for every state, so focus shows only through the caret.
            sField.normal.background = sField.focused.background = sField.hover.background = field;
            sField.normal.textColor = sField.focused.textColor = sField.hover.textColor = text;

            sToggle = new GUIStyle(GUI.skin.toggle) { margin = new RectOffset(4, 4, 8, 4) };

            sCheck = new GUIStyle(GUI.skin.toggle) { fontSize = 12 };
            // Checkbox text is set for both states, on and off, plus hover.
            sCheck.normal.textColor = sCheck.onNormal.textColor = sCheck.hover.textColor = sCheck.onHover.textColor = new Color(0.75f, 0.75f, 0.75f);

            sLockBanner = new GUIStyle(sRow) { padding = new RectOffset(10, 10, 6, 6) };
            sLockBanner.normal.background = Tex(new Color(0.25f, 0.16f, 0.06f, 1f));
            sWarnBold = new GUIStyle(sWarn) { fontSize = 14, fontStyle = FontStyle.Bold };

            // Single clipped line, so the status never changes the window height.
            sStatusBar = new GUIStyle(sOk) { wordWrap = false, clipping = TextClipping.Clip, fixedHeight = 22, margin = new RectOffset(4, 4, 6, 0), alignment = TextAnchor.MiddleLeft };

            // The list toggles need rich text for their grey mod names and orange LOCKED tags.
            sCheckRow = new GUIStyle(GUI.skin.toggle) { fontSize = 14, richText = true };
            sCheckRow.normal.textColor = sCheckRow.onNormal.textColor = sCheckRow.hover.textColor = sCheckRow.onHover.textColor = text;

            sLockBannerNeutral = new GUIStyle(sLockBanner);
            sLockBannerNeutral.normal.background = Tex(new Color(0.16f, 0.16f, 0.19f, 1f));

            // Centered text with padding, drawn on a nearly opaque background so it stands out
            // over the game.
            sToast = new GUIStyle(sLabel) { fontSize = 15, padding = new RectOffset(18, 18, 10, 10), alignment = TextAnchor.MiddleCenter };
            sToast.normal.background = Tex(new Color(0.07f, 0.07f, 0.08f, 0.95f));
            sToast.border = new RectOffset(0, 0, 0, 0);

            // The icon is rebuilt with the styles, so it is recreated together with them whenever
            // a rebuild runs.
            searchIcon = MagnifierIcon(new Color(0.65f, 0.65f, 0.65f));
            sIcon = new GUIStyle() { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2, 2, 3, 3), margin = new RectOffset(0, 2, 4, 4) };
        }
    }
}
