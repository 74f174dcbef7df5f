namespace Janus.Comms
{
    /// <summary>
    /// An HTTP request for HttpCommsInterface; the HTTP client that fills and sends it is not part
    /// of this build.
    /// </summary>
    public class HTTPReq
    {
    }
}
