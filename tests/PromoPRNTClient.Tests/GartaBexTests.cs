/*
 * Tests SimpleMutex for exclusion between threads and for being acquired after a holder exits
 * without releasing, and XmlDocumentExt for writing, reading and removing settings under nested
 * sections, saving them on Close, and failing on missing settings or a file that is not XML.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using GartaBex;
using Xunit;

namespace PromoPRNTClient.Tests
{
	public class GartaBexTests
	{
		[Fact]
		public void SimpleMutexOfTheSameNameWaitsUntilTheFirstIsClosed()
		{
			// A fresh GUID keeps the named system mutex from colliding with other runs.
			string name = "GartaBexTests" + Guid.NewGuid();
			SimpleMutex first = new SimpleMutex(name);
			Thread second = new Thread(() => new SimpleMutex(name).Close());
			second.Start();
			// After 500 ms the second thread must still be waiting, because the first mutex is
			// held.
			Assert.False(second.Join(500));
			first.Close();
			Assert.True(second.Join(5000));
			first.Close();
			// This thread takes the named mutex and exits without releasing it, leaving it
			// abandoned; the next line expects a new SimpleMutex to be acquired anyway.
			Thread abandoning = new Thread(() => new Mutex(false, name).WaitOne());
			abandoning.Start();
			abandoning.Join();
			new SimpleMutex(name).Close();
		}

		[Fact]
		public void XmlDocumentExtKeepsSettingsOfNestedSectionsAndSavesThemOnClose()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			XmlDocumentExt document = new XmlDocumentExt(Path.Combine(folder, "settings.xml"));
			using (document.Element("configuration"))
			using (document.Element("devices"))
			{
				document.WriteElement("a", "Url", "1");
				document.WriteElement("b", "Url", "2");
				document.WriteElement("c", "Url", "3");
				// Setting name and type are looked up case-insensitively.
				Assert.Equal("1", document.ReadElement("A", "URL"));
				document.WriteElement("a", "Url", "4");
				document.RemoveElement("c", "Url");
			}
			document.Close();
			XmlDocumentExt saved = new XmlDocumentExt(Path.Combine(folder, "settings.xml"));
			Directory.Delete(folder, true);
			// Rewriting "a" keeps its place and changes its value from 1 to 4, and the removed "c"
			// is not saved.
			Assert.Equal("<configuration><devices><setting name=\"a\" type=\"Url\">4</setting><setting name=\"b\" type=\"Url\">2</setting></devices></configuration>", saved.DocumentElement.OuterXml);
		}

		[Fact]
		public void XmlDocumentExtThrowsOnMissingSettingsAndOnAFileThatIsNotXml()
		{
			string path = Path.GetTempFileName();
			// A missing file gives an empty document with no root element instead of an exception.
			XmlDocumentExt empty = new XmlDocumentExt(path + ".missing");
			Assert.Null(empty.DocumentElement);
			using (empty.Element("configuration"))
			{
				// Throws<Exception> requires exactly System.Exception, not a subclass.
				Assert.Throws<Exception>(() => empty.ReadElement("a", "Url"));
				Assert.Throws<Exception>(() => empty.RemoveElement("a", "Url"));
			}
			File.WriteAllText(path, "not xml");
			Assert.Throws<XmlException>(() => new XmlDocumentExt(path));
			File.Delete(path);
		}
	}
}
