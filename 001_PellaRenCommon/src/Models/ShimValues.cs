/*
 * Holds top, left and right shim settings as either text or numbers, each form filled by its own
 * constructor.
 */
using PellaRen.Common;

namespace PellaRen.Common.Models
{
    public class ShimValues
    {
        public string ShimTop { get; set; }
        public string ShimLeft { get; set; }
        public string ShimRight { get; set; }

        public double ShimTopValue { get; set; }
        public double ShimLeftValue { get; set; }
        public double ShimRightValue { get; set; }


        /// <summary>
        /// Fills only the text properties; the numeric ones stay 0 until set.
        /// </summary>
        public ShimValues(string Top, string Left, string Right)
        {
            ShimTop = Top;
            ShimLeft = Left;
            ShimRight = Right;
        }

        /// <summary>
        /// Fills only the numeric properties; the text ones stay null unless set later.
        /// </summary>
        public ShimValues(double shimTop , double shimLeft , double shimRight)
        {
            ShimTopValue = shimTop  ;
            ShimLeftValue = shimLeft;
            ShimRightValue=  shimRight;

        }
    }
}
