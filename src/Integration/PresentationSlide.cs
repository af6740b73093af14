using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace WindowCapture.Integration
{
    /// <summary>
    ///   Represents an individual slide within a presentation.
    /// </summary>
    public sealed class PresentationSlide
    {
        /// <summary>Gets or sets the title of the slide.</summary>
        public string Title { get; set; }

        /// <summary>Gets or sets the bullet-point lines that accompany the slide.</summary>
        public List<string> Bullets { get; set; }

        /// <summary>Gets or sets optional speaker notes.</summary>
        public string Notes { get; set; }

        /// <summary>
        ///   Gets or sets the full path to the image that belongs to the slide.
        /// </summary>
        public string ImagePath { get; set; }
    }
}
