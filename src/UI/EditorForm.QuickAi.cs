using System;
using System.Collections.Generic;
using System.Drawing;
using WindowCapture.Integration;

namespace WindowCapture.UI {
    public partial class EditorForm {
        /// <summary>
        /// Один запуск быстрой вставки (Ctrl+Space): снимок, его копия для модели, документ и
        /// разметка пользователя. Картинки переходят в очередь фоновой вставки, поэтому Cancel
        /// их не освобождает: он только гасит ответы, пришедшие после отмены.
        /// </summary>
        internal sealed class QuickAiRequest {
            private volatile bool cancelled;

            public QuickAiRequest(Bitmap cropped, Bitmap dimmedCopy, WordDocumentInfo activeDoc) {
                Image = cropped;
                // Without a separate model copy the model sees the picture itself; the callers
                // check ReferenceEquals before disposing either of them.
                ImageForModel = dimmedCopy ?? cropped;
                Document = activeDoc;
            }

            /// <summary>Снимок, который ляжет в документ (с разметкой пользователя).</summary>
            public Bitmap Image { get; set; }
            /// <summary>Снимок для модели; может быть тем же объектом, что Image.</summary>
            public Bitmap ImageForModel { get; set; }
            public WordDocumentInfo Document { get; private set; }
            public bool? Marked { get; set; }
            public List<string> Marks { get; set; }
            public Rectangle? Focus { get; set; }
            public string PictureTag { get; set; }

            /// <summary>Основа для символов разметки модели: текущий снимок с разметкой пользователя.</summary>
            public Bitmap MarkedPainterBase { get { return Image; } }
            /// <summary>Основа для перерисовки разметки, когда снимок уходит в другой документ.</summary>
            public Bitmap MarkedTextBase { get { return Image; } }
            /// <summary>То, что видела модель: по нему сверяется место разметки.</summary>
            public Bitmap MarkedVisualBase { get { return ImageForModel; } }

            public bool IsCancelled { get { return cancelled; } }

            public void Cancel() { cancelled = true; }
        }
    }
}
