using System.Web.UI;

[assembly: WebResource("CalleLia.Altjquery.min.js", "text/javascript")]
[assembly: WebResource("CalleLia.Altjquery-ui.min.js", "text/javascript")]
