using System.Web.UI;

[assembly: WebResource("MeltaBex.Altjquery.min.js", "text/javascript")]
[assembly: WebResource("MeltaBex.AccordionList.js", "text/javascript")]
