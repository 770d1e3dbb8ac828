// Stand-in for the Windows Update Agent COM interop assembly (WUApiLib), which exists only on
// Windows: the one interface that this project calls. Nothing here creates it; Windows hands out
// the COM object that implements it.
namespace WUApiLib
{
    public interface SystemInformation
    {
        /// <summary>True when installed updates wait for a restart of Windows.</summary>
        bool RebootRequired { get; }
    }
}
