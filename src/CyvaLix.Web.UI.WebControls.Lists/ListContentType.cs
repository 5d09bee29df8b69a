/*
 * Names the two kinds of list content: a list field or a template.
 */
namespace CyvaLix.Web.UI.WebControls.Lists
{
    public enum ListContentType
    {
        ListField,
        Template
    }
}
