/*
 * Carries one output's volume as four ushort readings fixed at construction. The private setters
 * stop handlers from changing them, and ArrangerComms builds a fresh one for its own subscribers.
 */
namespace Janus.Crestron.Liberty.IPEX_Series
{
    public class OutputVolumeAttributesEventArgs : System.EventArgs
    {
        public OutputVolumeAttributesEventArgs(ushort output, ushort percent, ushort analog, ushort native)
        {
            Output = output;
            Percent = percent;
            Analog = analog;
            Native = native;
        }

        public ushort Output { get; private set; }
        public ushort Percent { get; private set; }
        public ushort Analog { get; private set; }
        public ushort Native { get; private set; }
    }
}
