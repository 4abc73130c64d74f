using System;

namespace Lanrivo {
  /// <summary>
  /// TXCode is the base class for all custom code modules
  /// </summary>
  public class TXCode {
    
    /// <summary>
    /// The module with which this code is associated
    /// </summary>
    public XModule XModule;
    
    /// <summary>
    /// The Lanrivo application support 
    /// </summary>
    public XSupport XSupport;

    /// <summary>
    /// Called once by XModule.AddXCode after XModule and XSupport are assigned, so an override can
    /// already use both.
    /// </summary>
    public virtual void Initialize(){ }
    public virtual void BeforePost() { }
    public virtual void BeforeDelete() { }
    public virtual void AfterPost() { }
    public virtual void AfterDelete() { }
    public virtual void AfterLocate() { }
    public virtual void AfterCancel() { }
    public virtual void AfterInsert() { }
    public virtual void BatchExec() { }

    /// <summary>
    /// Cmd is the Ext value of the module message; DoModuleMessage ignores the returned object.
    /// </summary>
    public virtual object ExecCommand(int Cmd) { return null; }
    public virtual void OnFormLoad(string formname){ }
  }

  public class XEventArgs : System.EventArgs{

    // Field event Only
    public virtual string FieldName { get { return null; } }
    public virtual int FieldNo { get { return 0; } }
    public virtual string TableName { get { return null; } }
  }
}
