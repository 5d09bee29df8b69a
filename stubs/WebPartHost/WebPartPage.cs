// Stand-in for SharePoint's web-part page: a form with a zone of the parts that the page file
// lists, the tool pane (?edit=<part ID>), a connection provider (?filter=<value>), and the parts'
// personalization saved back to the page file after each request.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace WebPartHost
{
    public class WebPartPage : Page
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private List<WebPart> parts;
        private readonly List<EditorPart> editors = new List<EditorPart>();
        private readonly PlaceHolder pane = new PlaceHolder { ID = "ToolPane" };

        /// <summary>Mono's Part keeps its children in a collection of its own that the page never
        /// visits or renders, so Control's own child collection is pointed at it.</summary>
        private static void BridgeControls(Part part)
        {
            typeof(Control).GetField("_controls", Private).SetValue(part, part.Controls);
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            SPContext.Current = SPContext.Open(VirtualPathUtility.GetDirectory(Request.Path), Request.QueryString["user"]);

            Controls.Add(new LiteralControl("<!DOCTYPE html>\n<html>"));
            HtmlHead head = new HtmlHead();
            head.Controls.Add(new HtmlTitle { Text = "Web part page" });
            Controls.Add(head);
            Controls.Add(new LiteralControl("<body>"));
            HtmlForm form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body>\n</html>"));

            // No WebPartManager on the page: Mono's WebPart.SetPersonalizationDirty, which initLicence
            // calls when there is one, throws; the save after each request keeps InstallDate instead.
            parts = SPWebPartPageFile.Current.CreateParts();
            Zone zone = new Zone();
            foreach (WebPart part in parts)
            {
                BridgeControls(part);
                zone.Controls.Add(part);
            }
            form.Controls.Add(zone);

            WebPart edited = parts.Find(p => p.ID == Request.QueryString["edit"]);
            if (edited != null)
                CreateToolPane(edited, form);
        }

        private void CreateToolPane(WebPart edited, HtmlForm form)
        {
            form.Controls.Add(pane);
            pane.Controls.Add(new LiteralControl("<div class=\"ToolPane\"><h2>" + HttpUtility.HtmlEncode(edited.ID) + "</h2>"));
            foreach (EditorPart editor in ((CyvaLix.Web.UI.WebControls.Lists.WebParts.ListWebPart)edited).CreateEditorParts())
            {
                BridgeControls(editor);
                // Mono's EditorPart.WebPartToEdit has no setter: set the field that it reads.
                typeof(EditorPart).GetField("webPartToEdit", Private).SetValue(editor, edited);
                // Mono's EditorPart.OnPreRender throws without a zone: this pane stands for it.
                typeof(EditorPart).GetField("zone", Private).SetValue(editor, pane);
                editors.Add(editor);
                pane.Controls.Add(new LiteralControl("<fieldset><legend>" + HttpUtility.HtmlEncode(editor.Title) + "</legend>"));
                pane.Controls.Add(editor);
                pane.Controls.Add(new LiteralControl("</fieldset>"));
            }
            foreach (string text in new[] { "OK", "Apply", "Cancel" })
            {
                Button button = new Button { ID = text, Text = text };
                button.Click += ToolPaneClick;
                pane.Controls.Add(button);
            }
            pane.Controls.Add(new LiteralControl("</div>"));
        }

        /// <summary>No indenting: Mono writes it into a text area's text, which each post would grow.</summary>
        protected override HtmlTextWriter CreateHtmlTextWriter(System.IO.TextWriter tw)
        {
            return new HtmlTextWriter(tw, string.Empty);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack)
                editors.ForEach(editor => editor.SyncChanges());
        }

        private void ToolPaneClick(object sender, EventArgs e)
        {
            string command = ((Button)sender).ID;
            if (command != "Cancel")
                editors.ForEach(editor => editor.ApplyChanges());
            if (command == "Apply")
                editors.ForEach(editor => editor.SyncChanges());
            else
                pane.Visible = false;
        }

        /// <summary>The connection: each part's [ConnectionConsumer] method gets the provider.</summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            FilterProvider provider = new FilterProvider(Request.QueryString["filter"]);
            foreach (WebPart part in parts)
                foreach (MethodInfo method in part.GetType().GetMethods())
                    if (method.IsDefined(typeof(ConnectionConsumerAttribute), true))
                        method.Invoke(part, new object[] { provider });
        }

        /// <summary>Personalization: the parts' values last across requests and restarts.</summary>
        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            parts.ForEach(SPWebPartPageFile.Current.SavePart);
        }

        /// <summary>Writes each part's chrome and calls its RenderContents itself, since Mono's
        /// WebPart.Direction throws when the part renders its own tag.</summary>
        private class Zone : Control
        {
            private static readonly MethodInfo RenderContents = typeof(WebControl).GetMethod("RenderContents", Private);

            protected override void Render(HtmlTextWriter writer)
            {
                foreach (WebPart part in Controls)
                {
                    writer.Write("<div class=\"WebPart\" id=\"" + part.ClientID + "\"><h2 class=\"WebPartTitle\">" + HttpUtility.HtmlEncode(part.Title) + "</h2>");
                    RenderContents.Invoke(part, new object[] { writer });
                    writer.WriteLine("</div>");
                }
            }
        }

        private class FilterProvider : IWebPartField
        {
            private readonly string value;

            internal FilterProvider(string value)
            {
                this.value = value;
            }

            public PropertyDescriptor Schema { get { return null; } }

            public void GetFieldValue(FieldCallback callback)
            {
                callback(value);
            }
        }
    }
}
