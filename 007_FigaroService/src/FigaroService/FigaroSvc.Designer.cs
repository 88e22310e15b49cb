using System.ServiceProcess;
using OperaServiceLibrary;
using WelsaLor.Utilities;
using MsrLib.Logging;
using System.ComponentModel.Design;

namespace FigaroService {
  public partial class FigaroSvc {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      // 
      // FigaroSvc
      // 
      this.ServiceName = "FigaroSvc";
    }
  }
}
