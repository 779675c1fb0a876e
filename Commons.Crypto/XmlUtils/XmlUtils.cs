namespace Commons.XmlUtils
{
  using System.Text;
  using System.Xml;

  /// <summary>
  /// Вспомогательные методы работы с XML
  /// </summary>
  public static class XmlUtils
  {
    /// <summary>
    /// Менеджер пространств имен документа: в него внесены все префиксы, объявленные в документе,
    /// а пространство имен по умолчанию - под префиксом defaultPrefix, если он задан
    /// </summary>
    public static XmlNamespaceManager InitNamespaces(this XmlDocument document, string defaultPrefix = null)
    {
      var manager = new XmlNamespaceManager(document.NameTable);
      foreach (XmlAttribute attribute in document.SelectNodes("//namespace::*"))
      {
        if (attribute.Prefix == "xmlns" && manager.LookupNamespace(attribute.LocalName) == null)
          manager.AddNamespace(attribute.LocalName, attribute.Value);
        else if (attribute.Prefix == string.Empty && !string.IsNullOrEmpty(defaultPrefix) && manager.LookupNamespace(defaultPrefix) == null)
          manager.AddNamespace(defaultPrefix, attribute.Value);
      }
      return manager;
    }

    /// <summary>
    /// Узел в виде массива байт (UTF-8)
    /// </summary>
    public static byte[] NodeToBinary(XmlNode node)
    {
      return Encoding.UTF8.GetBytes(node.OuterXml);
    }

    /// <summary>
    /// Отрезает XML-декларацию в начале текста
    /// </summary>
    public static string CutXmlHeader(string xml)
    {
      if (xml == null || !xml.StartsWith("<?xml"))
        return xml;
      return xml.Substring(xml.IndexOf("?>") + 2).TrimStart();
    }

    /// <summary>
    /// Добавляет дочерний элемент с текстом, возвращает его
    /// </summary>
    public static XmlNode AddChild(this XmlNode parent, string name, string namespaceURI, string text)
    {
      XmlDocument document = parent as XmlDocument ?? parent.OwnerDocument;
      XmlElement child = document.CreateElement(name, namespaceURI);
      if (!string.IsNullOrEmpty(text))
        child.AppendChild(document.CreateTextNode(text));
      parent.AppendChild(child);
      return child;
    }

    /// <summary>
    /// Добавляет атрибут элементу (с префиксом и пространством имен, если префикс задан)
    /// </summary>
    public static XmlAttribute AddAttribute(this XmlNode node, string prefix, string localName, string namespaceURI, string value)
    {
      XmlAttribute attribute = string.IsNullOrEmpty(prefix)
        ? node.OwnerDocument.CreateAttribute(localName)
        : node.OwnerDocument.CreateAttribute(prefix, localName, namespaceURI);
      attribute.Value = value;
      node.Attributes.Append(attribute);
      return attribute;
    }
  }
}
