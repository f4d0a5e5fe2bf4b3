/*
 * Saves a menu stack per id as a bottom-first list of records, each holding a menu's name and the
 * non-null values of its fields marked RestoreFromStash, read by reflection. Pop rebuilds each
 * menu by name through MenuSystem.instance.CreateMenu, writes those fields back by name, calls
 * StashRestore and pushes all the menus at once. The registry is static, so a stash outlives the
 * objects that made it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using UnityEngine;

public class StashedMenu {
    public string menuName;
    public Dictionary<string, object> fields;

    public StashedMenu(Menu menu) {
        var type = menu.GetType();
        var fieldsToStash = new Dictionary<string, object>();

        // This lookup skips private fields declared on base classes, so those are never stashed.
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
            if (!Attribute.IsDefined(field, typeof(RestoreFromStash))) {
                continue;
            }

            var value = field.GetValue(menu);
            if (value != null) {
                fieldsToStash.Add(field.Name, field.GetValue(menu));
            }
        }

        // The object's name doubles as the asset name that ToMenu creates the menu from.
        menuName = menu.name;
        fields = fieldsToStash;
    }

    public Menu ToMenu() {
        string menuAssetName = menuName;

        var menu = MenuSystem.instance.CreateMenu<Menu>(menuAssetName);
        var type = menu.GetType();

        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
            if (!fields.ContainsKey(field.Name)) {
                continue;
            }

            var value = fields[field.Name];
            if (value != null) {
                field.SetValue(menu, value);
            }
        }

        menu.StashRestore();

        return menu;
    }

    public override string ToString() {
        return menuName;
    }
}

/// <summary>
/// Marker attribute: only fields carrying it are captured and restored.
/// </summary>
public sealed class RestoreFromStash : System.Attribute { }

// This whole class is part of the workaround to allow developers to go back to the previous Menu after exiting from a Demo Level.
// The crazy scene loading code of Music Racer does not allow for easy persisting of UI over scene changes.
public class MenuStackStash {

    private static readonly Dictionary<string, MenuStackStash> stashes = new Dictionary<string, MenuStackStash>();

    public static MenuStackStash GetStash(string id) {
        if (stashes.ContainsKey(id)) {
            return stashes[id];
        }

        return stashes[id] = new MenuStackStash();
    }

    public List<StashedMenu> storedMenus { get; private set; }

    public void Stash(Stack<Menu> stack) {
        storedMenus = new List<StashedMenu>();

        // A Stack enumerates top first, so Reverse stores the bottom menu first.
        foreach (var menu in stack.Reverse()) {
            storedMenus.Add(new StashedMenu(menu));
        }
    }

    public void Pop() {
        if (storedMenus == null || storedMenus.Count == 0) {
            Debug.LogWarning("No menu stash to restore!");
            // With nothing stored, it falls back to pushing the main menu.
            MenuSystem.instance.Push("MainMenu");
            return;
        }

        Debug.Log("Restore menus: " + ArrayUtil.ToString<StashedMenu>(storedMenus, null));

        MenuSystem.instance.gameObject.SetActive(true);
        Menu[] restoredMenus = new Menu[storedMenus.Count];
        for (int i = 0; i < storedMenus.Count; ++i) {
            Menu restoredMenu = storedMenus[i].ToMenu();
            restoredMenus[i] = restoredMenu;
        }

        // Cleared before pushing, so each stash restores only once.
        storedMenus = null;
        MenuSystem.instance.Push(restoredMenus);
    }
}
