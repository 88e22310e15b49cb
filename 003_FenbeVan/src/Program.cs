using System;
using System.Windows.Forms;

namespace FenbeVan
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new TestClient());
		}
	}
}
