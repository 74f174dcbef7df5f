/*
 * Declares the callback shape for reporting a single float level.
 */
using Crestron.SimplSharp;

namespace Janus.Components
{
    public delegate void LevelCallback(float level);

}
