/*
 * Wraps an XmlDocument as a settings store. The current location is a stack of element names:
 * Element pushes a name, and disposing the returned handle pops it. The stack is joined with
 * slashes into an XPath, which ReadElement, WriteElement and RemoveElement use to find the parent
 * of the "setting" children, matched by name and type attributes without regard to case. Writes
 * and removals set a flag, so disposal saves the file and creates its directory first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace GartaBex
{
	internal class XmlDocumentExt : XmlDocument, IDisposable
	{
		private List<string> elements = new List<string>();
		private bool save;
		private string path;

		public XmlDocumentExt(string path)
		{
			this.path = path;

			try {
				this.Load(path);
			}
			catch (Exception e) {
				// Other load failures, such as malformed XML, are rethrown, and only a missing
				// file or directory starts a document holding just a declaration.
				if ( !(e is FileNotFoundException || e is DirectoryNotFoundException) )
				{
					throw e;
				}
				XmlDeclaration dec = CreateXmlDeclaration("1.0", null, null);
				this.AppendChild(dec);
			}
		}

		~XmlDocumentExt()
		{
			Dispose(false);
		}

		protected void Dispose(bool disposing)
		{
			// Save errors are swallowed, and the flag is cleared either way, so a second dispose
			// or the finalizer does not write again.
			if (save)
			{
				try {
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					this.Save(path);
				} catch {
					// ignore
				}
				save = false;
			}
		}

		public void Close()
		{
			((IDisposable)this).Dispose();
		}

		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private class InnerElement : IDisposable
		{
			List<string> elements = null;

			/// <summary>
			/// Shares the outer list, so pushing here changes the path every later lookup uses
			/// until this handle is disposed.
			/// </summary>
			public InnerElement(List<string> elements, string localName)
			{
				this.elements = elements;
				this.elements.Add(localName);
			}
			
			~InnerElement()
			{
				Dispose(false);
			}

			protected void Dispose(bool disposing)
			{
				if (elements != null)
				{
					try {
						// Pops the last name, so handles must be disposed in reverse order of
						// creation for the path to stay correct.
						elements.RemoveAt(elements.Count-1);
					} catch {
						// ignore
					}
					elements = null;
				}
			}

			public void Close()
			{
				((IDisposable)this).Dispose();
			}

			void IDisposable.Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		public IDisposable Element(string localName)
		{
			// The parent is found before the new name is pushed; with an empty stack it stays
			// null, and a new element is appended to the document itself.
			XmlNodeList findelem = null;
			if (elements.Count > 0)
			{
				findelem = getXmlNodeList();
			}

			InnerElement innerElement = new InnerElement(elements, localName);

			// An existing element is reused; otherwise it is added under the first parent match,
			// e.g. after Element("a"), Element("b") looks up "a/b".
			if( getXmlNodeList().Count == 0 )
			{
				XmlElement newElement = this.CreateElement(localName);
				if (findelem == null)
				{
					this.AppendChild(newElement);
					return innerElement;
				}
				findelem[0].AppendChild(newElement);
			}
			return innerElement;
		}

		public string ReadElement(string name, string type)
		{
			XmlNodeList nodelst = getXmlNodeList();

			// Only the first node matching the path is searched, and a missing setting throws
			// instead of returning a default.
			foreach (XmlElement element in nodelst[0].ChildNodes)
			{
				if (String.Compare(element.Name, "setting", true) == 0
				 && String.Compare(element.GetAttribute("name"), name, true) == 0
				 && String.Compare(element.GetAttribute("type"), type, true) == 0)
				{
					return element.InnerText;
				}
			}
			throw new Exception();
		}

		public void WriteElement(string name, string type, string value)
		{
			save = true;
			XmlElement element = CreateElement("setting");
			element.SetAttribute("name", name);
			element.SetAttribute("type", type);
			element.InnerText = value;

			// A match is replaced in place, which keeps its position among siblings; otherwise the
			// setting is appended at the end.
			XmlNodeList nodelst = getXmlNodeList();

			foreach (XmlElement child in nodelst[0].ChildNodes)
			{
				if (String.Compare(child.Name, "setting", true) == 0
				 && String.Compare(child.GetAttribute("name"), name, true) == 0
				 && String.Compare(child.GetAttribute("type"), type, true) == 0)
				{
					nodelst[0].ReplaceChild(element, child);
					return;
				}
			}
			nodelst[0].AppendChild(element);
		}

		public void RemoveElement(string name, string type)
		{
			XmlNodeList nodelst = getXmlNodeList();

			foreach (XmlElement child in nodelst[0].ChildNodes)
			{
				if (String.Compare(child.Name, "setting", true) == 0
				 && String.Compare(child.GetAttribute("name"), name, true) == 0
				 && String.Compare(child.GetAttribute("type"), type, true) == 0)
				{
					nodelst[0].RemoveChild(child);
					// The flag is set only when a child is actually removed; a miss throws and
					// leaves the document unchanged.
					save = true;
					return;
				}
			}
			throw new Exception();
		}

		private XmlNodeList getXmlNodeList()
		{
			string xpath = "";
			// For example, the stack ["config", "app"] yields the relative path "config/app".
			foreach (string s in elements)
			{
				if (xpath == "")
				{
					xpath = s;
				}
				else
				{
					xpath = xpath + "/" + s;
				}
			}
			return this.SelectNodes(xpath);
		}
	}
}
