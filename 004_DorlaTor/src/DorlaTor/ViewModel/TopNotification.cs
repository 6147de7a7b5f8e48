/*
 * Holds the content of one top notification as bindable properties: a mode, a title, a message in
 * two parts, two link texts with text between them, two commands with their parameters, and a
 * reset command. Each setter stores the value and raises PropertyChanged through the MvvmLight
 * base only when the value actually changes, so bound views refresh only on real edits.
 * ResetEnabled starts out true, and SurvivesAutoReset is a plain flag that this class stores and
 * announces but never reads.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// This is the VM for the Top Notification. This bar shows up in different modes, sometimes, and between views.
    /// This VM handles a single instance of this notification.
    /// It has content - what it actually says, some buttons, etc.
    /// </summary>
    public class TopNotification : ViewModelBase
    {
        private TopNotificationMode mode;
        private string title;
        private string messagePt1;
        private string messagePt2;
        private string link2Text;
        private string link1Text;
        private string inBetweenLinksText;
        /// <summary>
        /// This field backs the public Command property, not Command2; the field commandLn below
        /// backs Command2, so the field names do not match the property names.
        /// </summary>
        private ICommand commandInBetweenLinksLn;
        private string commandTitle;
        private ICommand commandLn;
        private string commandParam;
        /// <summary>
        /// Unlike CommandParam, which is a string compared ordinally, this parameter is an object
        /// and is compared with object.Equals.
        /// </summary>
        private object commandParam2;
        private ICommand resetCommand;
        private bool resetEnabled;
        private bool survivesAutoReset;


        public TopNotificationMode Mode
        {
            get { return mode; }
            set
            {
                // Mode is compared with ==, so assigning the current mode again raises nothing.
                if (mode == value)
                    return;
                mode = value;
                RaisePropertyChanged(nameof(Mode));
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                // Ordinal comparison is case-sensitive and treats two nulls as equal; null versus
                // an empty string counts as a change and notifies.
                if (string.Equals(title, value, System.StringComparison.Ordinal))
                    return;
                title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        public string MessagePt1
        {
            get { return messagePt1; }
            set
            {
                if (string.Equals(messagePt1, value, System.StringComparison.Ordinal))
                    return;
                messagePt1 = value;
                RaisePropertyChanged(nameof(MessagePt1));
            }
        }

        public string MessagePt2
        {
            get { return messagePt2; }
            set
            {
                if (string.Equals(messagePt2, value, System.StringComparison.Ordinal))
                    return;
                messagePt2 = value;
               RaisePropertyChanged(nameof(MessagePt2));
            }
        }

        public string Link2Text
        {
            get { return link2Text; }
            set
            {
                if (string.Equals(link2Text, value, System.StringComparison.Ordinal))
                    return;
                link2Text = value;
               RaisePropertyChanged(nameof(Link2Text));
            }
        }

        public string Link1Text
        {
            get { return link1Text; }
            set
            {
                if (string.Equals(link1Text, value, System.StringComparison.Ordinal))
                    return;
                link1Text = value;
             RaisePropertyChanged(nameof(Link1Text));
            }
        }

        public string InBetweenLinksText
        {
            get { return inBetweenLinksText; }
            set
            {
                if (string.Equals(inBetweenLinksText, value, System.StringComparison.Ordinal))
                    return;
                inBetweenLinksText = value;
             RaisePropertyChanged(nameof(InBetweenLinksText));
            }
        }

        /// <summary>
        /// Named Command but backed by commandInBetweenLinksLn, so bindings to Command reach the
        /// command held in that field.
        /// </summary>
        public ICommand Command
        {
            get { return commandInBetweenLinksLn; }
            set
            {
                // The static object.Equals handles null on either side; for command objects that
                // do not override Equals this is a reference check, so assigning a new command
                // instance always notifies even if it behaves the same.
                if (Equals(commandInBetweenLinksLn, value))
                    return;
                commandInBetweenLinksLn = value;
             RaisePropertyChanged(nameof(Command));
            }
        }

        public string CommandTitle
        {
            get { return commandTitle; }
            set
            {
                if (string.Equals(commandTitle, value, System.StringComparison.Ordinal))
                    return;
                commandTitle = value;
                RaisePropertyChanged(nameof(CommandTitle));
            }
        }

        public ICommand Command2
        {
            get { return commandLn; }
            set
            {
                if (Equals(commandLn, value))
                    return;
                commandLn = value;
                RaisePropertyChanged(nameof(Command2));
            }
        }

        public string CommandParam
        {
            get { return commandParam; }
            set
            {
                if (string.Equals(commandParam, value, System.StringComparison.Ordinal))
                    return;
                commandParam = value;
                RaisePropertyChanged(nameof(CommandParam));
            }
        }

        public object CommandParam2
        {
            get { return commandParam2; }
            set
            {
                // Boxed values compare by value under object.Equals, so assigning the integer 5
                // when 5 is already stored raises nothing, while assigning the string "5" does
                // notify.
                if (Equals(commandParam2, value))
                    return;
                commandParam2 = value;
                RaisePropertyChanged(nameof(CommandParam2));
            }
        }

        public ICommand ResetCommand
        {
            get { return resetCommand; }
            set
            {
                if (Equals(resetCommand, value))
                    return;
                resetCommand = value;
                RaisePropertyChanged(nameof(ResetCommand));
            }
        }

        /// <summary>
        /// Gets or sets if the notification can be manually dismissed by the user.
        /// </summary>
        public bool ResetEnabled
        {
            get { return resetEnabled; }
            set
            {
                if (resetEnabled == value)
                    return;
                resetEnabled = value;
                RaisePropertyChanged(nameof(ResetEnabled));
            }
        }

        /// <summary>
        /// Only stored and announced through PropertyChanged; no member of this class reads it.
        /// </summary>
        public bool SurvivesAutoReset
        {
            get { return survivesAutoReset; }
            set
            {
                if (survivesAutoReset == value)
                    return;
                survivesAutoReset = value;
                RaisePropertyChanged(nameof(SurvivesAutoReset));
            }
        }

        public TopNotification()
        {
            // The field is written directly instead of through the setter, so construction raises
            // no PropertyChanged; ResetEnabled reads true until a caller sets it to false.
            resetEnabled = true;
        }
    }
}
