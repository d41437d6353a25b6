// Stand-in for BizHawk's BizHawk.Client.Common (BizHawk is the host program): the kind of
// input that a gamepad callback reports.
namespace BizHawk.Client.Common
{
	public enum HostInputType
	{
		Keyboard,
		Pad,
		Mouse
	}
}
