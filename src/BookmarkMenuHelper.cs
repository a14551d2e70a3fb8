/*
 * Appends a submenu with one item per bookmark group, labelled to add or remove the given code
 * depending on whether that group already holds it. Clicking an item calls the matching global add
 * or delete, then the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Utils.Menu;

namespace HEALER
{
    public static class BookmarkMenuHelper
    {
        public static void Append(DXPopupMenu menu, string shcode, string shname, Action afterChange = null)
        {
            if (menu is null || string.IsNullOrEmpty(shcode)) return;
            List<SBookmarkParent> parents = MySocket.ServerBookmarkParents;
            if (parents == null || parents.Count == 0) return;
            // BeginGroup draws a separator only when the menu already has items.
            var sub = new DXSubMenuItem("관심그룹") { BeginGroup = menu.Items.Count > 0 };
            foreach (var parent in parents)
            {
                int pid = parent.ID;
                // Membership is checked once, while the menu is built, so each item's action stays
                // fixed even if the children list changes before the click.
                bool reg = MySocket.ServerBookmarkChildren != null
                    && MySocket.ServerBookmarkChildren.Any(c => c.bookmarkPid == pid && c.shcode == shcode);
                var it = new DXMenuItem(reg ? $"[{parent.groupName}] 제거" : $"[{parent.groupName}] 추가");
                it.Click += (s, e) =>
                {
                    if (reg) GlobalCurrent.북마크삭제(pid, shcode);
                    else GlobalCurrent.북마크추가(pid, shcode, shname);
                    afterChange?.Invoke();
                };
                sub.Items.Add(it);
            }
            menu.Items.Add(sub);
        }
    }
}
