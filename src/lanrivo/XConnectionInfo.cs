/*
 * Read-only view of a native session record. The constructor turns an integer handle into a
 * pointer to an XConn structure, and each property dereferences that pointer on every read, so
 * values reflect the current native memory rather than a snapshot. Integer properties are returned
 * as stored, and IsAdministrator is true for any non-zero value. Date properties convert OLE
 * Automation day counts with DateTime.FromOADate. The encoding is used only to decode
 * length-prefixed strings.
 */
using System;
using System.Text;
using Lanrivo.Interop;

namespace Lanrivo {
  /// <summary>
  /// XConnection Info class, contains information about the current Lanrivo session
  /// </summary>
  public class XConnectionInfo{
    /// <summary>
    /// Not allocated or freed by this class; the native side must keep the record alive while this
    /// object is used.
    /// </summary>
    unsafe private XConn *conn;
    private Encoding enc;
    
    /// <summary>
    /// Decodes a length-prefixed string: the first byte holds the count and the characters follow,
    /// so the bytes 3,'a','b','c' become "abc".
    /// </summary>
    unsafe private string ToStr(sbyte *c){
      return new string(c + 1, 0, *c, enc);
    }
    
    /// <summary>
    /// Stores the address and encoding only; nothing is read until a property is accessed.
    /// </summary>
    unsafe public XConnectionInfo(int handle, Encoding e){
      conn = (XConn *) handle;
      enc = e;
    }
    
    unsafe public int UserId{
      get { return conn->FUserId; }
    }

    unsafe public int GroupId{
      get { return conn->FGroupId; }
    }
    
    unsafe public int CompanyId{
      get { return conn->FCompanyId; }
    }
    
    unsafe public int BranchId{
      get { return conn->FBranchId; }
    }
    
      
    unsafe public int YearId{
      get { return conn->FYearId; }
    }
    
    unsafe public int PeriodId{
      get { return conn->FPeriodId; }
    }
    
    unsafe public int AccSchema{
      get { return conn->FAccSchema; }
    }
    
    unsafe public int CountryId{
      get { return conn->FCountryId; }
    }
    
    unsafe public int CurrencyId{
      get { return conn->FCurrencyId; }
    }

    unsafe public int TaxPrinterId{
      get { return conn->FTaxPrinterId; }
    }
    
    unsafe public bool IsAdministrator{
      get { return conn->FAdministrator != 0; }
    }

    /// <summary>
    /// FromOADate counts whole days in the integer part, and the fraction is the time of day, so a
    /// fraction of .5 gives noon.
    /// </summary>
    unsafe public DateTime LoginTime{
      get { return DateTime.FromOADate(conn->FLoginTime); }
    }

    unsafe public DateTime LoginDate{
      get { return DateTime.FromOADate(conn->FLoginDate); }
    }
    
    unsafe public DateTime StartPeriodDate{
      get { return DateTime.FromOADate(conn->FStartPeriodDate); }
    }

    unsafe public DateTime EndPeriodDate{
      get { return DateTime.FromOADate(conn->FEndPeriodDate); }
    }
    
    unsafe public DateTime StartFyDate{
      get { return DateTime.FromOADate(conn->FStartFyeDate); }
    }

    unsafe public DateTime EndFyDate{
      get { return DateTime.FromOADate(conn->FEndFyeDate); }
    }
  }
}
