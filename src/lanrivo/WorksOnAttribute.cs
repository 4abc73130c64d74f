/*
 * Class-only attribute that is not inherited; it keeps one module-name string exactly as given and
 * returns it through ModuleNames.
 */
using System;

namespace Lanrivo {
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class WorksOnAttribute: Attribute{
    private string modulenames;

    public string ModuleNames{
      get { return modulenames; }
    }
    public WorksOnAttribute(string names){
      this.modulenames = names;
    }
  }
}
