/*
 * A device adapter that refuses file writes: WriteFile throws NotSupportedException, and all other
 * behaviour is inherited from MsrLibPalDeviceAdapter.
 */
using Atlas.PalEngine;
using System;

namespace WelsaLor.SynolixPal
{
	// Not supported.
	internal class UnsupportedDriverDeviceAdapter : MsrLibPalDeviceAdapter
	{
		public UnsupportedDriverDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl) :
			base(device, uiControl)
		{
		}

		public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
		{
			throw new NotSupportedException();
		}
	}
}
