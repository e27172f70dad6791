/*
 * Implements the Visual Studio editor factory for the designer. The shell sites it with a service
 * provider, asks it to map logical views, and calls CreateEditorInstance to open a document. Each
 * open builds a new designer loader for the document path and a design surface on the sited
 * services. It then hands back the surface's view as the document view and the loader as the
 * document data. Close disposes the service provider made in SetSite.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using LimnorDesigner;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Ixnorel.VSMain
{
    /// <summary>
    /// Opens .limnor files: each gets a designer loader and a design surface, whose view is the
    /// document's view in the designer logical view.
    /// </summary>
    [Guid(GuidList.guidVSMainEditorFactoryString)]
    public sealed class EditorFactory : IVsEditorFactory
    {
        private LimnorStudioPackage _package;
        private ServiceProvider _services;

        public EditorFactory(LimnorStudioPackage package)
        {
            _package = package;
        }

        public int SetSite(IOleServiceProvider psp)
        {
            // Wraps the shell's OLE service provider so that design surfaces made later can get
            // shell services; CreateEditorInstance depends on this having run.
            _services = new ServiceProvider(psp);
            return VSConstants.S_OK;
        }

        public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            pbstrPhysicalView = null;
            // The primary view maps to a null physical view and the designer view to "Design". Any
            // other logical view is refused with E_NOTIMPL.
            if (rguidLogicalView == VSConstants.LOGVIEWID_Primary)
                return VSConstants.S_OK;
            if (rguidLogicalView == VSConstants.LOGVIEWID_Designer)
            {
                pbstrPhysicalView = "Design";
                return VSConstants.S_OK;
            }
            return VSConstants.E_NOTIMPL;
        }

        public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting,
            out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
        {
            ppunkDocView = IntPtr.Zero;
            ppunkDocData = IntPtr.Zero;
            pbstrEditorCaption = null;
            pguidCmdUI = GuidList.guidVSMainEditorFactory;
            pgrfCDW = 0;
            // Requests with neither the open-file flag nor the silent flag are refused.
            if ((grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
                return VSConstants.E_INVALIDARG;
            // Document data already open in another editor is not shared, so the shell gets
            // VS_E_INCOMPATIBLEDOCDATA.
            if (punkDocDataExisting != IntPtr.Zero)
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            LimnorXmlDesignerLoader loader = new LimnorXmlDesignerLoader(pszMkDocument);
            DesignSurface surface = new DesignSurface(_services);
            surface.BeginLoad(loader);
            // A surface that did not finish loading fails the open with E_FAIL, before any COM
            // pointer is made.
            if (!surface.IsLoaded)
                return VSConstants.E_FAIL;
            ppunkDocView = Marshal.GetIUnknownForObject(surface.View);
            ppunkDocData = Marshal.GetIUnknownForObject(loader);
            pbstrEditorCaption = " [Design]";
            return VSConstants.S_OK;
        }

        public int Close()
        {
            if (_services != null)
            {
                _services.Dispose();
                _services = null;
            }
            return VSConstants.S_OK;
        }
    }
}
