/*
 * Wraps an XPS document, either opened read-only from a file path or passed in ready-made, and
 * exposes its fixed document sequence as a paginator source. GetPaginatorSource yields null when
 * there is no document or reading it fails. Disposal closes the document once, whether it comes
 * from Dispose or the finalizer, so a document passed to the constructor becomes owned by this
 * object.
 */
using System;
using System.IO;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;

namespace ViewerApp
{
    internal class XpsPrintable : IDisposable
    {
        private static Logger logger = new Logger("");

        private XpsDocument xpsDocument;
        private bool disposed = false;

        public IDocumentPaginatorSource GetPaginatorSource()
        {
            try
            {
                return this.xpsDocument?.GetFixedDocumentSequence();
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failed to get IDocumentPaginatorSource");
                return null;
            }
        }

        public XpsPrintable(XpsDocument xpsDocument)
        {
            this.xpsDocument = xpsDocument;
        }

        public XpsPrintable(string path)
        {
            this.xpsDocument = new XpsDocument(path, FileAccess.Read);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            logger.Debug("Disposing XpsPrintable");

            this.xpsDocument?.Close();
            disposed = true;
        }

        ~XpsPrintable()
        {
            Dispose(false);
        }
    }
}
