/*
 * Reports the drawing open in a running AutoCAD process as document info. CheckForProcess limits
 * this retriever to processes named acad, ignoring case. GetDocumentInfo then attaches to AutoCAD
 * over COM, reads the active document's name and releases the application reference afterward,
 * while the attribute asks for results cached per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerProcess)]
	public class AutoCADRetriever : DocumentRetreiverBase
	{
		private const uint RpcServerCallRetryLater = 0x8001010A;

		private readonly Dictionary<string, DocumentInfo> _documentInfoByProcessNameCache = new Dictionary<string, DocumentInfo>();

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return (StringComparer.OrdinalIgnoreCase.Equals(application.ProcessName, "acad"));
        }

		protected override DocumentInfo GetDocumentInfo()
		{
			DocumentInfo documentInfo = null;
			dynamic autocad = null;
			try
			{
				// Any COM failure propagates to the caller, since only a finally block follows.
				autocad = MarshalEx.GetActiveObject("AutoCAD.Application");
				dynamic doc = ReflectionDynamicWrapperExtension.ToReflectionDynamic(autocad).ActiveDocument;
				string fileName = ReflectionDynamicWrapperExtension.ToReflectionDynamic(doc).Name;
				if (!String.IsNullOrEmpty(fileName))
				{
					documentInfo = new DocumentInfo();
					// For C:\work\plan.dwg the group name is plan.dwg, while DocumentName keeps
					// the full string.
					documentInfo.DocumentGroupName = Path.GetFileName(fileName);
					documentInfo.DocumentName = fileName;
					documentInfo.DocumentType = "DWG";
				}
			}
			finally
			{
				if (autocad != null )
				{
					Marshal.ReleaseComObject(autocad);
				}				
			}
			return documentInfo;
		}
	}
}
