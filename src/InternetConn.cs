using System.Runtime.InteropServices;

public class InternetConn
{
    [DllImport("wininet.dll")]
    private extern static bool InternetGetConnectedState(out int flags, int reserved);

    /// <summary>
    /// True when WinINet reports any connection state. The flags it writes are discarded.
    /// </summary>
    public static bool IsConnectedToInternet()
    {
        int flags;
        return InternetGetConnectedState(out flags, 0);
    }
}
