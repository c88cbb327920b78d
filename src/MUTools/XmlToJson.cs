/*
 * Parses an XML string into an XmlDocument and serializes it to JSON with Json.NET.
 */
using System.Xml;
using Newtonsoft.Json;

namespace MUTools
{
	public static class XmlToJson
	{
		public static string ToJson(string xmlStr)
		{
			XmlDocument xmlDoc = new XmlDocument();

			xmlDoc.LoadXml(xmlStr);

			return JsonConvert.SerializeXmlNode(xmlDoc);
		}
	}
}
