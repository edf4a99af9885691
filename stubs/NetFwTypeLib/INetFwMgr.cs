// Stand-in for the Windows Firewall COM type library (NetFwTypeLib): FireWallBusiness only names
// the INetFwMgr interface and calls none of its members.
namespace NetFwTypeLib
{
    public interface INetFwMgr
    {
    }
}
