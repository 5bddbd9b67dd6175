/*
 * Holds top, left and right twister settings as text, all set by the constructor and changeable
 * afterwards through public setters.
 */
using PellaRen.Common;

namespace PellaRen.Common.Models
{
    public class TwisterValues
    {
        public string TwisterTop { get; set; }
        public string TwisterLeft { get; set; }
        public string TwisterRight { get; set; }

        public TwisterValues(string Top, string Left, string Right)
        {
            TwisterTop = Top;
            TwisterLeft = Left;
            TwisterRight = Right;
        }
    }
}
