/*
 * Editor part for the tabs web part, given a fixed ID and the title shown in edit mode.
 */
using CyvaLix.Web.UI.WebControls.Lists.Editors;
using System.Web.UI.WebControls.WebParts;

namespace CalleLia.TabsList
{
  public class TabsConnectionEditor : ListEditor
  {
    public TabsConnectionEditor()
    {
      this.ID = "TBEditor";
      this.Title = "Tabs Connection";
    }
  }
}
