/*
 * Turns an XML fragment into one fixed textual form, so that signer and verifier hash identical
 * strings. NormalizeXMLDocument first parses with reader normalization and copies the tree,
 * renaming namespace prefixes to n1, n2… and sorting prefixed attributes by namespace. It then
 * re-parses, serializes by hand with sorted attributes and escaped text, parses again and writes
 * the result through an XmlWriter. Original namespace declarations, schemaLocation attributes,
 * comments, instructions and mixed-content text never reach the output. Any change to these steps
 * changes every digest SignatureUtils computes, so documents signed earlier would no longer
 * verify.
 */
namespace Commons.Crypto.CryptoProUtils.CryptoAPI
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Xml.Linq;
  using Commons.XmlUtils;
  using System.Xml;

  /// <summary>
  /// Нормализатор XML-документа по новым правилам.
  /// </summary>
  internal static class XMLSignatureNormalizer
  {
    /// <summary>
    /// Clears and then fills the two lists, so callers can reuse them per element. Prefixed
    /// attributes go to destAttrArray sorted by namespace URI; unprefixed ones go to notPrefixed in
    /// document order.
    /// </summary>
    private static void SortNodeContent(XmlNode sourceNode, List<XmlAttribute> destAttrArray, List<XmlAttribute> notPrefixed)
    {
      destAttrArray.Clear();
      notPrefixed.Clear();

      foreach (XmlAttribute currentAttr in sourceNode.Attributes)
      {
        // Отбрасываем определения namespace'ов.
        if (currentAttr.LocalName == "xmlns" || currentAttr.Prefix == "xmlns" || currentAttr.Prefix == "xsi:")
          continue;
        // Отбрасываем указатели схемы.
        if (currentAttr.Name.IndexOf("schemaLocation") > -1)
          continue;

        // Если атрибут имеет префикс, то заносим его в список обычных атрибутов.
        if (!String.IsNullOrEmpty(currentAttr.Prefix))
        {
          destAttrArray.Add(currentAttr);
        }
        // Иначе заносим атрибут в аналогичный список, но сортируемый отдельно.
        else
        {
          notPrefixed.Add(currentAttr);
        }
      }

      // Осуществляем общую сортировку списка атрибутов.
      if (destAttrArray.Count > 1)
      {
        // Сортируем по пространствам имен.
        BubbleSortList<XmlAttribute>(destAttrArray, (XmlAttribute itm1, XmlAttribute itm2) => String.Compare(itm1.NamespaceURI, itm2.NamespaceURI));
      }
    }

    // Функция для получения текстового контента из узла.
    private static string GetNodeText(XmlNode node, bool directNodeText)
    {
      // Collects text, CDATA and whitespace children. If the element also has any other child
      // (element, comment, instruction), those text children are removed from the node itself and
      // an empty string is returned. Otherwise only the first text child's value is returned.
      // Example: <a>x<b/></a> loses "x".
      string returnString = String.Empty;
      bool hasChildren = false;
      List<XmlNode> nodes = new List<XmlNode>();
      foreach (XmlNode itm in node.ChildNodes)
      {
        if (itm.NodeType == XmlNodeType.Text ||
                itm.NodeType == XmlNodeType.CDATA ||
                itm.NodeType == XmlNodeType.SignificantWhitespace ||
                itm.NodeType == XmlNodeType.Whitespace)
        {
          nodes.Add(itm);
        }
        else
        {
          hasChildren = true;
        }
      }

      if (nodes.Count > 0)
      {
        if (hasChildren)
        {
          foreach (XmlNode itm in nodes)
          {
            node.RemoveChild(itm);
          }
        }
        else
        {
          returnString = nodes.First().Value;
        }
        // Экранируем
        if (directNodeText)
        {
          // For hand-built markup the text is escaped, with & replaced first so the entities added
          // by later replacements are not escaped again. Example: a<b&c becomes a&lt;b&amp;c.
          returnString = returnString
            .Replace("&", "&amp;")
            .Replace("\"", "&quot;")
            .Replace(">", "&gt;")
            .Replace("<", "&lt;");
        }
      }
      return returnString;
    }

    // Функция для по-элементного копирования XML - узлов всех потомков srcRootNode к destRootNode.
    private static void DoCopyNodes(XmlNode srcRootNode, XmlNode destRootNode)
    {
      // Copies only element nodes, recursively, taking their text through GetNodeText unescaped;
      // comments and instructions are skipped.
      var attributes = new List<XmlAttribute>();
      var notPrefixedAttributes = new List<XmlAttribute>();
      foreach (XmlNode currentNode in srcRootNode.ChildNodes)
      {
        if (currentNode.NodeType == XmlNodeType.Element)
        {
          SortNodeContent(currentNode, attributes, notPrefixedAttributes);
          int nsCount = 0;
          bool useNamespace = false;
          string nodeNamespace = null;
          string name = null;
          // The condition reduces to the element having a prefix or a non-empty namespace URI;
          // such an element gets a generated prefix in place of its own.
          if (!string.IsNullOrEmpty(currentNode.Prefix) ||
                  (!string.IsNullOrEmpty(currentNode.NamespaceURI) && string.IsNullOrEmpty(currentNode.Prefix)) ||
                  (!string.IsNullOrEmpty(currentNode.NamespaceURI) && currentNode.NamespaceURI != currentNode.OwnerDocument.DocumentElement.NamespaceURI))
          {
            useNamespace = true;
            nodeNamespace = currentNode.NamespaceURI;
          }

          // nsCount counts the boundaries between different namespaces in the sorted prefixed
          // attributes, so the element prefix is n plus the number of namespace groups, or n1 when
          // there are none. Example: attribute namespaces A, A, B give nsCount 1 and element
          // prefix n2.
          for (int i = 0; i < attributes.Count; i++)
          {
            if (i < attributes.Count - 1 && attributes[i].NamespaceURI != attributes[i + 1].NamespaceURI)
              ++nsCount;
          }
          if (useNamespace)
          {
            name = "n" + (nsCount + 1).ToString() + ":";
          }
          var nextRoot = destRootNode.AddChild(name + currentNode.LocalName, nodeNamespace, GetNodeText(currentNode, false));
          foreach (XmlAttribute itm in notPrefixedAttributes)
          {
            nextRoot.AddAttribute(null, itm.LocalName, null, itm.Value);
          }

          // Each namespace group of prefixed attributes takes the next number, so A, A, B get n1,
          // n1, n2. The unprefixed attributes were already added, without a namespace.
          int prefixNumber = 1;
          for (int i = 0; i < attributes.Count; i++)
          {
            nextRoot.AddAttribute("n" + prefixNumber.ToString(), attributes[i].LocalName, attributes.Count > 0 ? attributes[i].NamespaceURI : null, attributes[i].Value);
            if (i >= attributes.Count - 1 || !(attributes[i].NamespaceURI == attributes[i + 1].NamespaceURI))
              ++prefixNumber;
          }
          // Рекурсия для потомков.
          DoCopyNodes(currentNode, nextRoot);
        }
      }
    }

    // Функция для сортировки списка.
    private static void BubbleSortList<T>(List<T> sourceList, Comparison<T> compareFunc)
    {
      // Always makes Count passes over adjacent pairs, and swaps only on a strictly positive
      // comparison, so equal items keep their original order.
      T tmp;
      for (int i = 0; i < sourceList.Count; i++)
      {
        for (int j = 0; j < sourceList.Count - 1; j++)
        {
          if (compareFunc(sourceList[j], sourceList[j + 1]) > 0)
          {
            tmp = sourceList[j];
            sourceList[j] = sourceList[j + 1];
            sourceList[j + 1] = tmp;
          }
        }
      }
    }

    // Функция возвращает строку из отсортированных атрибутов node, в формате Name=Value.
    private static string GetSortedAttributesString(XmlNode node)
    {
      // Any attribute whose name contains "xmlns" counts as a namespace declaration. These come
      // first, ordered by value (the namespace URI), and the rest follow ordered by qualified
      // name.
      List<XmlAttribute> xmlnsAtrList = new List<XmlAttribute>();
      List<XmlAttribute> otherAtrList = new List<XmlAttribute>();
      foreach (XmlAttribute itm in node.Attributes)
      {
        if (itm.Name.IndexOf("xmlns") > -1)
        {
          xmlnsAtrList.Add(itm);
        }
        else
        {
          otherAtrList.Add(itm);
        }
      }

      // Отдельно сортируем атрибуты по их значениям и именам.
      BubbleSortList<XmlAttribute>(xmlnsAtrList, (XmlAttribute itm1, XmlAttribute itm2) => String.Compare(itm1.Value, itm2.Value));
      BubbleSortList<XmlAttribute>(otherAtrList, (XmlAttribute itm1, XmlAttribute itm2) => String.Compare(itm1.Name, itm2.Name));

      // Формируем результат.
      StringBuilder retValue = new StringBuilder();

      foreach (XmlAttribute itm in xmlnsAtrList)
      {
        // Values escape &, < and the double quote, & first; the trailing space left after the last
        // pair is removed below.
        retValue.Append(itm.Name + "=\"" + itm.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;") + "\" ");
      }
      foreach (XmlAttribute itm in otherAtrList)
      {
        retValue.Append(itm.Name + "=\"" + itm.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;") + "\" ");
      }
      if (retValue.Length > 0)
      {
        retValue.Remove(retValue.Length - 1, 1);
      }
      return retValue.ToString();
    }

    // Функция для обработки всех узлов root.
    private static string DoProcessAllNodes(XmlNode rootNode)
    {
      // Строим результирующую строку посредством обхода всего дерева XMLDOM.
      StringBuilder outString = new StringBuilder();
      // Builds markup by hand and ignores non-element nodes at each level. An element's text is
      // written before its children, and the two never coexist because GetNodeText clears text
      // from mixed content.
      foreach (XmlNode node in rootNode.ChildNodes)
      {
        if (node.NodeType == XmlNodeType.Element)
        {
          outString.Append("<" + node.Name);
          if (node.Attributes.Count > 0)
          {
            string attrStr = GetSortedAttributesString(node);
            if (!String.IsNullOrEmpty(attrStr))
            {
              outString.Append(" " + attrStr);
            }
          }
          string nodeText = GetNodeText(node, true);
          string subNodeOut = DoProcessAllNodes(node);

          // Проверяем на наличие текстовой части узла или атрибутов
          if (!String.IsNullOrEmpty(nodeText))
          {
            outString.Append(">" + nodeText);
            // Рекурсия для потомков
            outString.Append(subNodeOut + "</" + node.Name + ">");
          }
          else if (!String.IsNullOrEmpty(subNodeOut))
          {
            outString.Append(">" + subNodeOut + "</" + node.Name + ">");
          }
          else
          {
            // An element with neither text nor child output becomes self-closing, e.g. <a></a> is
            // written as <a/>.
            outString.Append("/>");
          }
        }
      }
      return outString.ToString();
    }

    // Рекурсивая функция для написания всех узлов root в InnerText.
    private static void CanonizeXmlDocument(XmlNode srcDoc, XmlWriter destWriter)
    {
      // The XmlWriter escapes text and attribute values itself, so GetNodeText is called without
      // escaping. Prefixed names are written with their namespace URI so the writer can emit
      // matching declarations.
      foreach (XmlNode currentNode in srcDoc.ChildNodes)
      {
        if (currentNode.NodeType == XmlNodeType.Element)
        {
          if (!String.IsNullOrEmpty(currentNode.Prefix))
          {
            destWriter.WriteStartElement(
                            currentNode.Prefix,
                            currentNode.LocalName, currentNode.NamespaceURI);
          }
          else
          {
            destWriter.WriteStartElement(currentNode.Name);
          }

          foreach (XmlAttribute itm in currentNode.Attributes)
          {
            if (!String.IsNullOrEmpty(itm.Prefix))
            {
              destWriter.WriteStartAttribute(
                            itm.Prefix,
                            itm.LocalName, itm.NamespaceURI);
            }
            else
            {
              destWriter.WriteStartAttribute(itm.Name);
            }
            destWriter.WriteValue(itm.Value);
            destWriter.WriteEndAttribute();
          }
          destWriter.WriteValue(GetNodeText(currentNode, false));
          CanonizeXmlDocument(currentNode, destWriter);
          destWriter.WriteEndElement();
        }
      }
    }

    // Нормализация XML - документа согласно новым правилам (Проект рекомендаций ТК 26 "Электронная идентификация и аутентификация" Р 1323565.1.017--2012).
    public static string NormalizeXMLDocument(string sourceDocument)
    {
      XmlDocument tmpDoc = new XmlDocument
      {
        PreserveWhitespace = true
      };
      XmlDocument outDoc = new XmlDocument
      {
        PreserveWhitespace = true
      };
      using (StringReader stringReader = new StringReader(sourceDocument))
      using (XmlTextReader textReader = new XmlTextReader(stringReader))
      {
        // Reader normalization of attribute values and whitespace applies before any sorting sees
        // the input.
        textReader.Normalization = true;
        tmpDoc.Load(textReader);
      }

      // Сортируем XML - документ.
      DoCopyNodes(tmpDoc, outDoc);

      // Формируем "сырой" XML - текст.
      tmpDoc.LoadXml(outDoc.InnerXml);

      // tmpDoc now holds the renamed, sorted copy from DoCopyNodes. The hand-built string is then
      // parsed again with normalization, so escaped text becomes plain values for the writer.
      string rawData = DoProcessAllNodes(tmpDoc);

      // Нормализуем XML - текст.
      using (StringReader stringReader = new StringReader(rawData))
      using (XmlTextReader textReader = new XmlTextReader(stringReader))
      {
        textReader.Normalization = true;
        tmpDoc = new XmlDocument
        {
          PreserveWhitespace = true
        };
        tmpDoc.Load(textReader);
      }

      // Формируем результат - в InnerText помещаются все инструкции.
      StringBuilder sortedData = new StringBuilder();
      // XmlWriter.Create emits an XML declaration by default; the whole output, declaration
      // included, is passed to XmlUtils.CutXmlHeader.
      using (XmlWriter xmlDocWriter = XmlWriter.Create(sortedData))
      {
        CanonizeXmlDocument(tmpDoc, xmlDocWriter);
        xmlDocWriter.Flush();
      }

      rawData = XmlUtils.CutXmlHeader(sortedData.ToString());
      if (!String.IsNullOrEmpty(rawData))
      {
        // Carriage returns are removed so the result does not depend on line-ending style; an
        // empty result is returned as null.
        return rawData.Replace("\r", String.Empty);
      }
      return null;
    }
  }
}
