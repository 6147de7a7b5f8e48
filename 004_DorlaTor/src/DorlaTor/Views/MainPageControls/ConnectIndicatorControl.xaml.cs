/*
 * Turns changes of two boolean dependency properties into bubbling routed events, so ancestor
 * elements can react to the indicator's state. Setting IsConnecting to true raises
 * ConnectingStart, and setting it back to false raises ConnectingEnd. Setting IsDisconnecting to
 * true raises DisconnectingEnd, but its return to false raises nothing. The events fire from
 * property-changed callbacks, which WPF runs only when the value actually differs. Reassigning the
 * same value therefore raises no event, and the initial false default raises none.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for ConnectIndicatorControl.xaml
    /// </summary>
    public partial class ConnectIndicatorControl : UserControl
    {
        public ConnectIndicatorControl()
        {
            InitializeComponent();
        }
        #region Static events
        /// <summary>
        /// Bubble routing sends the event from this control up through its ancestors, so a parent
        /// can listen with AddHandler or with attached-event syntax in XAML.
        /// </summary>
        public static readonly RoutedEvent Evt_ConnectingStart =
        EventManager.RegisterRoutedEvent("Evt_ConnectingStart", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ConnectIndicatorControl));

        /// <summary>
        /// Handlers go into the element's routed-event store rather than a delegate field, so
        /// handlers added here and those attached in XAML share one list.
        /// </summary>
        public event RoutedEventHandler ConnectingStart
        {
            add { AddHandler(Evt_ConnectingStart, value); }
            remove { RemoveHandler(Evt_ConnectingStart, value); }
        }

        void RaiseConnectingStartEvent()
        {
            RoutedEventArgs routedEventArgs = new RoutedEventArgs(Evt_ConnectingStart);
            RaiseEvent(routedEventArgs);
        }

        /// <summary>
        /// Raised from Changed_IsConnecting when IsConnecting goes from true to false.
        /// </summary>
        public static readonly RoutedEvent Evt_ConnectingEnd =
        EventManager.RegisterRoutedEvent("Evt_ConnectingEnd", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ConnectIndicatorControl));

        public event RoutedEventHandler ConnectingEnd
        {
            add { AddHandler(Evt_ConnectingEnd, value); }
            remove { RemoveHandler(Evt_ConnectingEnd, value); }
        }

        void RaiseConnectingEndEvent()
        {
            RoutedEventArgs routedEventArgs = new RoutedEventArgs(Evt_ConnectingEnd);
            RaiseEvent(routedEventArgs);
        }


        /// <summary>
        /// Raised when IsDisconnecting becomes true, not when it returns to false.
        /// </summary>
        public static readonly RoutedEvent Evt_DisconnectingEnd =
        EventManager.RegisterRoutedEvent("Evt_DisconnectingEnd", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ConnectIndicatorControl));

        public event RoutedEventHandler DisconnectingEnd
        {
            add { AddHandler(Evt_DisconnectingEnd, value); }
            remove { RemoveHandler(Evt_DisconnectingEnd, value); }
        }

        void RaiseDisconnectingEndEvent()
        {
            RoutedEventArgs routedEventArgs = new RoutedEventArgs(Evt_DisconnectingEnd);
            RaiseEvent(routedEventArgs);
        }
        #endregion

        public bool IsConnecting
        {
            get { return (bool)GetValue(IsConnectingProperty); }
            set { SetValue(IsConnectingProperty, value); }
        }

        /// <summary>
        /// Defaults to false, and the callback fires only on a real change, so a fresh control has
        /// raised no event until IsConnecting is first set to true.
        /// </summary>
        public static readonly DependencyProperty IsConnectingProperty =
           DependencyProperty.Register(
           "IsConnecting", typeof(bool), typeof(ConnectIndicatorControl), new PropertyMetadata(false, new PropertyChangedCallback(CB_IsConnecting)));

        public bool IsDisconnecting
        {
            get { return (bool)GetValue(IsDisconnectingProperty); }
            set { SetValue(IsDisconnectingProperty, value); }
        }

        public static readonly DependencyProperty IsDisconnectingProperty =
           DependencyProperty.Register(
           "IsDisconnecting", typeof(bool), typeof(ConnectIndicatorControl), new PropertyMetadata(false, new PropertyChangedCallback(CB_IsDisconnecting)));



        private static void CB_IsConnecting(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ConnectIndicatorControl).Changed_IsConnecting(e);
        }


        private static void CB_IsDisconnecting(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as ConnectIndicatorControl;
            // NewValue arrives boxed as object, and the nullable cast compares true only for a
            // boxed true, so a change to false falls through without raising anything.
            if (e.NewValue as bool? == true)
            {
                control.RaiseDisconnectingEndEvent();
            }
        }

        /// <summary>
        /// Because the callback runs only on a real change, the else branch always means true to
        /// false. For example, setting IsConnecting to true, true, then false raises
        /// ConnectingStart once and ConnectingEnd once.
        /// </summary>
        void Changed_IsConnecting(DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue as bool? == true)
            {
                RaiseConnectingStartEvent();
            }
            else
            {
                RaiseConnectingEndEvent();
            }
        }
    }
}
