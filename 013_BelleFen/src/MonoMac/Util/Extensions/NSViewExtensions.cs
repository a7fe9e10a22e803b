/*
 * Flattens a view's whole subview tree into one list by depth-first recursion, listing each child
 * before its descendants and leaving out the starting view.
 */
using MonoMac.AppKit;
using System.Collections.Generic;

namespace BelleFen.MonoMac.Util.Extensions {
    public static class NSViewExtensions {
        public static IEnumerable<NSView> GetChildren(this NSView parentView) {
            var result = new List<NSView>();

            foreach(NSView childView in parentView.Subviews) {
                result.Add(childView);
                result.AddRange(GetChildren(childView));
            }

            return result;
        }
    }
}
