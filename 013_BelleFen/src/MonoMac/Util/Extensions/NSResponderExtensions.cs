/*
 * Builds a name-to-view map from a responder's non-public instance fields whose type is NSView or
 * a subclass, read by reflection on the object's runtime type. The window-controller overload only
 * casts and forwards.
 */
using System.Reflection;

using MonoMac.AppKit;
using System.Collections.Generic;

namespace BelleFen.MonoMac.Util.Extensions {
    public static class NSResponderExtensions {
        public static IDictionary<string, NSView> GetAttachedViews(this NSWindowController windowController) {
            return NSResponderExtensions.GetAttachedViews((NSResponder)windowController);
        }

        public static IDictionary<string, NSView> GetAttachedViews(this NSResponder responder) {
            var viewDictionary = new Dictionary<string, NSView>();

            const BindingFlags LOOKUPFLAGS = BindingFlags.Instance | BindingFlags.NonPublic;

            var fields = ((object)responder).GetType().GetFields(LOOKUPFLAGS);

            foreach(var fi in fields) {
                if(fi.FieldType == typeof(NSView) || fi.FieldType.IsSubclassOf(typeof(NSView))) {
                    var childView = (NSView)fi.GetValue(responder);
                    var key = fi.Name;

                    // A name in angle brackets, such as the auto-property backing field
                    // '<Title>k__BackingField', is reduced to the text between them, here 'Title'.
                    if(key.IndexOf('<') >= 0 && key.IndexOf('>') > key.IndexOf('<'))
                        key = key.Substring(key.IndexOf('<') + 1, key.IndexOf('>') - key.IndexOf('<') - 1);
                    
                    // Dictionary.Add throws if two fields reduce to the same key, and a field
                    // holding null is stored as a null entry.
                    viewDictionary.Add(key, childView);
                }
            }

            return viewDictionary;
        }
    }
}
