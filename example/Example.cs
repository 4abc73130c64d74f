// The README's example: custom code that the ERP runs inside Lanrivo.dll, in an assembly of its own.
using System;
using System.Windows.Forms;
using Lanrivo;

namespace Example
{
    /// <summary>Created once when the ERP loads this assembly</summary>
    public class S1init : TXCode
    {
        public static XSupport Support;

        public override void Initialize()
        {
            Support = XSupport;
            XSupport.AccessDlg = objname => objname == "CUSTOMER" ? (int)(AccRights.acNew | AccRights.acModify) : 0;
            XSupport.ExtDlg = (command, data) => command + ": " + data.ToUpperInvariant();
        }
    }

    /// <summary>Attached to every CUSTOMER module the ERP opens</summary>
    [WorksOn("CUSTOMER")]
    public class CustomerCode : TXCode
    {
        void Say(string what)
        {
            XSupport.Warning(XModule.ObjName + " " + what);
        }

        public override void Initialize() { Say("Initialize"); }
        public override void BeforePost()
        {
            if (XModule.GetTable("CUSTOMER").Current["CODE"] is DBNull)
                XSupport.XError(100, 1, 0);
            Say("BeforePost");
        }
        public override void AfterPost() { Say("AfterPost"); }
        public override void BeforeDelete() { Say("BeforeDelete"); }
        public override void AfterDelete() { Say("AfterDelete"); }
        public override void AfterLocate() { Say("AfterLocate " + XModule.GetTable("CUSTOMER").Current["NAME"]); }
        public override void AfterCancel() { Say("AfterCancel"); }
        public override void AfterInsert() { Say("AfterInsert"); }
        public override void BatchExec() { Say("BatchExec"); }
        public override object ExecCommand(int Cmd) { Say("ExecCommand " + Cmd); return null; }
        public override void OnFormLoad(string formname) { Say("OnFormLoad " + formname); }
    }

    /// <summary>A form the ERP opens with "Example.dll;CustomerForm"</summary>
    public class CustomerForm : Form
    {
        public XSupport XSupport;
        public string XCallParams;

        protected override void OnLoad(EventArgs e)
        {
            Text = "Customers of company " + XSupport.ConnectionInfo.CompanyId + " (" + XCallParams + ")";
            base.OnLoad(e);
        }
    }

    /// <summary>Static functions the ERP calls by name</summary>
    public static class Functions
    {
        public static string Greet(XSupport xs, string prm)
        {
            return "Hello " + prm + " from user " + xs.ConnectionInfo.UserId;
        }
    }
}
