/*
 * Supplies the contact view with up to three support phone slots, each with a header holding a
 * country and a label holding a phone number. Every header and label asks GetSupportPhonesData for
 * its slot. It uses the localized Resources text only when no phone list is set. Assigning
 * SupportPhones or changing the language raises the notifications that make bindings re-read these
 * computed values.
 */
using GalaSoft.MvvmLight;
using DorlaTor.Core.API;
using DorlaTor.Core.Sdp;
using DorlaTor.Languages;

namespace DorlaTor.ViewModels;

public class ContactDetailsViewModel : ViewModelBase
{
    private SupportPhoneEntry[]? _supportPhones;

    /// <summary>
    /// List of support phone numbers.
    /// </summary>
    public SupportPhoneEntry[]? SupportPhones
    {
        get => _supportPhones;
        set
        {
            // Equals on arrays compares references, so reassigning the same array after editing
            // its elements returns here without notifying.
            if (Equals(SupportPhones, value))
            {
                return;
            }

            _supportPhones = value;
            RaisePropertyChanged(nameof(SupportPhoneNumberHeader1));
            RaisePropertyChanged(nameof(SupportPhoneNumberHeader2));
            RaisePropertyChanged(nameof(SupportPhoneNumberHeader3));
            RaisePropertyChanged(nameof(SupportPhoneNumberLabel1));
            RaisePropertyChanged(nameof(SupportPhoneNumberLabel2));
            RaisePropertyChanged(nameof(SupportPhoneNumberLabel3));
            RaisePropertyChanged(nameof(SupportPhones));
        }
    }

    /// <summary>
    /// Example: with a two-entry list, Header1 shows entry 0's Country, and Header3 gets an empty
    /// string instead of the fallback; with no list, all three headers show the fallback.
    /// </summary>
    public string SupportPhoneNumberHeader1 => GetSupportPhonesData(0, true) ?? Resources.SupportPhoneNumberHeader1;

    public string SupportPhoneNumberHeader2 => GetSupportPhonesData(1, true) ?? Resources.SupportPhoneNumberHeader2;

    public string SupportPhoneNumberHeader3 => GetSupportPhonesData(2, true) ?? Resources.SupportPhoneNumberHeader3;

    public string SupportPhoneNumberLabel1 => GetSupportPhonesData(0, false) ?? Resources.SupportPhoneNumberLabel1;

    public string SupportPhoneNumberLabel2 => GetSupportPhonesData(1, false) ?? Resources.SupportPhoneNumberLabel2;

    public string SupportPhoneNumberLabel3 => GetSupportPhonesData(2, false) ?? Resources.SupportPhoneNumberLabel3;

    public string SupportContactQuestion => Resources.SupportContactQuestion;

    /// <summary>
    /// Sets the thread culture first, so the Resources-based texts are re-read in the new language.
    /// </summary>
    public void OnLanaguageChanged(string cultureCode)
    {
        LanguageManager.SetThreadCulture(cultureCode);
        UpdateProperties();
    }

    public void UpdateProperties()
    {
        RaisePropertyChanged(nameof(SupportPhoneNumberHeader1));
        RaisePropertyChanged(nameof(SupportPhoneNumberHeader2));
        RaisePropertyChanged(nameof(SupportPhoneNumberHeader3));
        RaisePropertyChanged(nameof(SupportPhoneNumberLabel1));
        RaisePropertyChanged(nameof(SupportPhoneNumberLabel2));
        RaisePropertyChanged(nameof(SupportPhoneNumberLabel3));
        RaisePropertyChanged(nameof(SupportContactQuestion));
    }

    public string? GetSupportPhonesData(int index, bool isHeader)
    {
        if (SupportPhones == null)
        {
            return null;
        }

        // Returns empty rather than null, so the caller's fallback does not apply and a missing
        // slot shows blank.
        if (SupportPhones.Length <= index)
        {
            return string.Empty;
        }

        if (!isHeader)
        {
            return SupportPhones[index].Phone;
        }

        return SupportPhones[index].Country;
    }
}
