using System;

namespace WindowCapture.Models
{
    // Undo stack entry: either removes the last annotation of a given type (Type/Item) or invokes an edit's callback.
    public class UndoAction
    {
        /// <summary>
        /// Annotation type name for removal entries; "callback" for entries built from an Action.
        /// </summary>
        public string Type;
        public object Item;
        public Action Callback;

        public UndoAction(string type, object item)
        {
            Type = type;
            Item = item;
        }

        /// <summary>
        /// Callback entries have a null Item.
        /// </summary>
        public UndoAction(Action callback)
        {
            Type = "callback";
            Callback = callback;
        }
    }
}
