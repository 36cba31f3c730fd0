using System.Text;
using SolbeLor.BaseCommon;

namespace SolbeLor.LibUsbDevice.FileResources;

internal class Files
{
	public static byte[] Bode100R1 => ResourceHelper.GetBytes<Files>("SolbeLor.LibUsbDevice.FileResources.BODE.hex");
}
