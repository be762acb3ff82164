#pragma warning disable 1591

namespace FendeLinAppErrorMap {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        #line 33 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBox txtIpAddress;
        
        #line default
        #line hidden
        
        
        #line 34 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBox txtPort;
        
        #line default
        #line hidden
        
        
        #line 35 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button btnConnect;
        
        #line default
        #line hidden
        
        
        #line 36 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button btnDisconnect;
        
        #line default
        #line hidden
        
        
        #line 38 "..\..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Ellipse ellStatus;
        
        #line default
        #line hidden
        
        
        #line 39 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock txtStatus;
        
        #line default
        #line hidden
        
        
        #line 42 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.ComboBox cmbTheme;
        
        #line default
        #line hidden
        
        
        #line 48 "..\..\..\MainWindow.xaml"
        internal JalviNor.ErrorMap.ErrorMapView errorMapView;
        
        #line default
        #line hidden
        
        
        #line 54 "..\..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Ellipse ellStatusBar;
        
        #line default
        #line hidden
        
        
        #line 55 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.TextBlock txtStatusBar;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/FendeLinAppErrorMap;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.txtIpAddress = ((System.Windows.Controls.TextBox)(target));
            return;
            case 2:
            this.txtPort = ((System.Windows.Controls.TextBox)(target));
            return;
            case 3:
            this.btnConnect = ((System.Windows.Controls.Button)(target));
            
            #line 35 "..\..\..\MainWindow.xaml"
            this.btnConnect.Click += new System.Windows.RoutedEventHandler(this.OnConnectClick);
            
            #line default
            #line hidden
            return;
            case 4:
            this.btnDisconnect = ((System.Windows.Controls.Button)(target));
            
            #line 36 "..\..\..\MainWindow.xaml"
            this.btnDisconnect.Click += new System.Windows.RoutedEventHandler(this.OnDisconnectClick);
            
            #line default
            #line hidden
            return;
            case 5:
            this.ellStatus = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 6:
            this.txtStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 7:
            this.cmbTheme = ((System.Windows.Controls.ComboBox)(target));
            
            #line 42 "..\..\..\MainWindow.xaml"
            this.cmbTheme.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnThemeChanged);
            
            #line default
            #line hidden
            return;
            case 8:
            this.errorMapView = ((JalviNor.ErrorMap.ErrorMapView)(target));
            return;
            case 9:
            this.ellStatusBar = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 10:
            this.txtStatusBar = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
