using System.Runtime.InteropServices;

public class InternetConn
{
    [DllImport("wininet.dll")]
    private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

    /// <summary>
    /// True when WinINet reports any connection state. The flags written to Desc are discarded.
    /// </summary>
    public static bool IsConnectedToInternet()
    {
        int Desc;
        return InternetGetConnectedState(out Desc, 0);
    }
}
