/*
 * Starts the Windows desktop host of the MAUI app. Main sets up COM wrappers, then starts the XAML
 * application. Inside the start callback it installs a synchronization context bound to the UI
 * thread's dispatcher and constructs App. App's constructor loads the App.xaml resources once, and
 * CreateMauiApp hands app construction to MauiProgram. XAML type lookups go to a metadata provider
 * created on first use.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Microsoft.Maui.Hosting;

namespace BeltaZo.WinUI
{
	[global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IApplicationOverrides"), global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.BeltaZoVtableClasses.BeltaZo_WinUI_AppWinRTTypeDetails))]
	public class App : Microsoft.Maui.MauiWinUIApplication, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
	{
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		private bool _contentLoaded;

		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		private global::BeltaZo.BeltaZo_XamlTypeInfo.XamlMetaDataProvider __appProvider;

		public App()
		{
			// InitializeComponent checks _contentLoaded first, so any later call returns without
			// loading App.xaml again.
			this.InitializeComponent();
		}

		/// <summary>
		/// The MAUI base class calls this to get the app that MauiProgram.CreateMauiApp builds.
		/// </summary>
		protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;

			_contentLoaded = true;

			var rootResourceProvider_URI_0 = new global::System.Uri("ms-appx:///Platforms/Windows/App.xaml");
			Microsoft.UI.Xaml.Application.LoadComponent(this, rootResourceProvider_URI_0);

		}


		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		private global::BeltaZo.BeltaZo_XamlTypeInfo.XamlMetaDataProvider _AppProvider
		{
			get
			{
				// Created on the first type lookup and reused for every later one.
				if (__appProvider is null)
				{
					__appProvider = new global::BeltaZo.BeltaZo_XamlTypeInfo.XamlMetaDataProvider();
				}
				return __appProvider;
			}
		}

		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
		{
			return _AppProvider.GetXamlType(type);
		}

		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
		{
			return _AppProvider.GetXamlType(fullName);
		}

		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
		{
			return _AppProvider.GetXmlnsDefinitions();
		}
	}
	public static class Program
	{
		[global::System.Diagnostics.DebuggerNonUserCode, global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
		[global::System.STAThread]
		private static void Main(string[] args)
		{
			// COM wrappers are set up before Application.Start, which works through WinRT interop.
			global::WinRT.ComWrappersSupport.InitializeComWrappers();
			global::Microsoft.UI.Xaml.Application.Start((p) => {
				var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
				// This context is set before App is constructed, so await continuations in app
				// code resume on the UI thread's dispatcher queue.
				global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
				var _ = new global::BeltaZo.WinUI.App();
			});
		}
	}
}
