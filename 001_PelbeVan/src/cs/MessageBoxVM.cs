/*
 * View-model that MessageBox2 binds to: it holds the text, the button set, the icon, an optional
 * list of choices or a text field, and the answer the dialog writes back. Every property setter
 * raises PropertyChanged under its own name through CallerMemberName. Three setters also set other
 * properties: messageBoxButton switches on button flags through SetVisiblility, icon replaces
 * iconKind through SetIcons, and Options sets ShowOptions from the list's count. MessageBoxModel
 * fills an instance, shows the dialog, then reads result, SelectedOption and TextFieldValue from
 * it.
 */
using MaterialDesignThemes.Wpf;
using ZendeRix.Constants;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.cs
{

    public class MessageBoxVM : INotifyPropertyChanged
    {

        string _Title = "";
        string _Subtitle = "";
        string _Message = "";
        /// <summary>
        /// Starts as OK, but ShowBtnOK stays false until the messageBoxButton setter runs, so a
        /// view-model that never sets messageBoxButton shows no buttons.
        /// </summary>
        MessageBoxButton _messageBoxButton = MessageBoxButton.OK;

        MessageBoxImage _icon = ZendeRix.Constants.MessageBoxImage.None;
        /// <summary>
        /// This default matches what SetIcons returns for MessageBoxImage.None.
        /// </summary>
        PackIconKind _iconKind = PackIconKind.CarKeyAlert;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this with
        /// no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Keeps the enum's default until the dialog writes an answer; MessageBoxModel returns this
        /// value as it stands.
        /// </summary>
        MessageBoxResult _result;
        bool _ShowCopyBtn = false;

        bool _ShowBtnOK = false;
        bool _ShowBtnYes = false;
        bool _ShowBtnNo = false;
        bool _ShowBtnCancel = false;
        /// <summary>
        /// Starts empty, which matches ShowOptions starting as false.
        /// </summary>
        List<string> _Options = new List<string>();

        bool _ShowOptions = false;
        bool _ShowTextField = false;
        bool _ValueMandatory = false;

        string _SelectedOption = "";
        /// <summary>
        /// SelectedOption and TextFieldValue start as "", which ShowOptions in MessageBoxModel
        /// treats as no answer.
        /// </summary>
        string _TextFieldValue = "";
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                OnPropertyChanged();
            }
        }

        public string Subtitle
        {
            get
            {
                return _Subtitle;
            }
            set
            {
                _Subtitle = value;
                OnPropertyChanged();
            }
        }
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                OnPropertyChanged();
            }
        }



        public MessageBoxButton messageBoxButton
        {
            get
            {
                return _messageBoxButton;
            }
            set
            {
                _messageBoxButton = value;
                // The button flags are updated before the change notification, so bindings see the
                // new buttons together with the new value.
                SetVisiblility();
                OnPropertyChanged();
            }
        }
        public MessageBoxImage icon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
                // Setting icon overwrites iconKind. In an object initializer, an iconKind set
                // after icon wins, and one set before icon is lost.
                iconKind = SetIcons();
                OnPropertyChanged();
            }
        }
        public PackIconKind iconKind
        {
            get
            {
                return _iconKind;
            }
            set
            {
                _iconKind = value;
                OnPropertyChanged();
            }
        }

        public MessageBoxResult result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
                OnPropertyChanged();
            }
        }

        public bool ShowCopyBtn
        {
            get
            {
                return _ShowCopyBtn;
            }
            set
            {
                _ShowCopyBtn = value;
                OnPropertyChanged();
            }
        }


        public List<string> Options
        {
            get
            {
                return _Options;
            }
            set
            {
                _Options = value;
                // The list must not be null, because Count is read at once. For example, ["A","B"]
                // turns ShowOptions on, and an empty list turns it off.
                if (_Options.Count > 0)
                    ShowOptions = true;
                else
                    ShowOptions = false;
                OnPropertyChanged();
            }
        }

        public bool ShowBtnOK
        {
            get
            {
                return _ShowBtnOK;
            }
            set
            {
                _ShowBtnOK = value;
                OnPropertyChanged();
            }
        }
        public bool ShowBtnYes
        {
            get
            {
                return _ShowBtnYes;
            }
            set
            {
                _ShowBtnYes = value;
                OnPropertyChanged();
            }
        }
        public bool ShowBtnNo
        {
            get
            {
                return _ShowBtnNo;
            }
            set
            {
                _ShowBtnNo = value;
                OnPropertyChanged();
            }
        }

        public bool ShowBtnCancel
        {
            get
            {
                return _ShowBtnCancel;
            }
            set
            {
                _ShowBtnCancel = value;
                OnPropertyChanged();
            }
        }

        public bool ShowOptions
        {
            get
            {
                return _ShowOptions;
            }
            set
            {
                _ShowOptions = value;
                OnPropertyChanged();
            }
        }

        public bool ShowTextField
        {
            get
            {
                return _ShowTextField;
            }
            set
            {
                _ShowTextField = value;
                OnPropertyChanged();
            }
        }

        public bool ValueMandatory
        {
            get
            {
                return _ValueMandatory;
            }
            set
            {
                _ValueMandatory = value;
                OnPropertyChanged();
            }
        }


        public string SelectedOption
        {
            get
            {
                return _SelectedOption;
            }
            set
            {
                _SelectedOption = value;
                OnPropertyChanged();
            }
        }


        public string TextFieldValue
        {
            get
            {
                return _TextFieldValue;
            }
            set
            {
                _TextFieldValue = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Only ever sets flags to true and never clears them, so changing from OKCancel to YesNo
        /// leaves OK and Cancel visible as well; any value outside the four cases changes nothing.
        /// </summary>
        public void SetVisiblility()
        {
            if (messageBoxButton == MessageBoxButton.OK)//OK
            {
                ShowBtnOK = true;
            }
            else if (messageBoxButton == MessageBoxButton.YesNo)//YesNo
            {
                ShowBtnYes = true;
                ShowBtnNo = true;
            }
            else if (messageBoxButton == MessageBoxButton.YesNoCancel)
            {
                ShowBtnYes = true;
                ShowBtnNo = true;
                ShowBtnCancel = true;
            }
            else if (messageBoxButton == MessageBoxButton.OKCancel)
            {
                ShowBtnOK = true;
                ShowBtnCancel = true;
            }
        }
        /// <summary>
        /// Maps each MessageBoxImage to a PackIconKind. Error, Stop and Warning share one icon, and
        /// None or any unmatched value gets the same default as _iconKind.
        /// </summary>
        public PackIconKind SetIcons()
        {
            if (icon == MessageBoxImage.None)
            {
                return PackIconKind.CarKeyAlert;
            }
            else if (icon == MessageBoxImage.Error)
            {
                return PackIconKind.CarO2Sensor;
            }
            else if (icon == MessageBoxImage.Hand)
            {
                return PackIconKind.GoogleNearby;
            }
            else if (icon == MessageBoxImage.Stop)
            {
                return PackIconKind.CarO2Sensor;
            }
            else if (icon == MessageBoxImage.Warning)
            {
                return PackIconKind.CarO2Sensor;
            }
            else if (icon == MessageBoxImage.Exclamation)
            {
                return PackIconKind.EngineWarningOutline;
            }
            else if (icon == MessageBoxImage.Information)
            {
                return PackIconKind.Info;
            }
            else if (icon == MessageBoxImage.Question)
            {
                return PackIconKind.CommentQuestion;
            }
            else if (icon == MessageBoxImage.Asterisk)
            {
                return PackIconKind.SegmentQuestion;
            }

            return PackIconKind.CarKeyAlert;
        }
    }
}
