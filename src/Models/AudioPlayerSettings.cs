/*
 * Holds the audio player window size as a data contract, defaulting to 500 by 120 for instances
 * built with the constructor.
 */
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Размер окна аудиоплеера.
    /// </summary>
    [DataContract]
    public class AudioPlayerSettings
    {
        [DataMember] public int Width { get; set; }
        [DataMember] public int Height { get; set; }

        public AudioPlayerSettings()
        {
            Width = 500;
            Height = 120;
        }
    }
}
