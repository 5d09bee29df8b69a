/*
 * Extends the list web part with three settings shared by all users: a title URL, a flag for using
 * it and a details template. They are hidden from the default property pane and edited instead
 * through an AdvListEditor added beside the inherited editors.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyvaLix.Web.UI.WebControls.Lists.Editors;
using System.Xml.Serialization;

namespace CyvaLix.Web.UI.WebControls.Lists.WebParts
{
    public class AdvWebPart : ListWebPart
    {

        private String _TitleUrl;
        /// <summary>
        /// WebBrowsable(false) keeps the property out of the generic property editor, and Shared
        /// scope stores a single value for every user.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)
        ]
        public String TitleUrl
        {
            get { return _TitleUrl; }
            set { _TitleUrl = value; }
        }

        private Boolean _UseTitleUrl;
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)
        ]
        public Boolean UseTitleUrl
        {
            get { return _UseTitleUrl; }
            set { _UseTitleUrl = value; }
        }

        private String _DetailsTemplate;
        [WebBrowsable(false),
        Personalizable(PersonalizationScope.Shared)
        ]
        public String DetailsTemplate
        {
            get { return _DetailsTemplate; }
            set { _DetailsTemplate = value; }
        }

        /// <summary>
        /// Hands on the editor for the settings that the default property editor hides.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            AdvListEditor editor = new AdvListEditor();
            editor.ID = "AdvEditor";
            // The inherited editor parts come first and the added editor follows them; its fixed
            // ID keeps it identifiable across postbacks.
            return new EditorPartCollection(base.CreateEditorParts(), new EditorPart[] { editor });
        }
    }
}
