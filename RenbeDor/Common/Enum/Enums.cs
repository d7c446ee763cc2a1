namespace RenbeDor.Common.Enum
{
    /// <summary>
    /// Setting "AutoLogin": 0 never remembers the cashier, 1 remembers the last typed cashier id.
    /// </summary>
    public enum AutoLoginType
    {
        NONE = 0,
        PROMPT_NEVER = 0,
        REMEMBER_ME = 1
    }

    // The values below are those the sibling commands write as literals for the same screens.
    internal enum DeviceAttributType { NUMBER_CAPTURE = 998, AMOUNT_INFORMATION = 999 }

    internal enum Ra2TAction { CONFIGURE = 3, ACTIVATE_BUTTONS = 998 }

    internal enum ButtonTitle { AMOUNT_INFORMATION = 1, NUMBER_CAPTURE = 12 }

    internal enum NumberCaptureMode { PROMPT_1 = 1 }

    internal enum AmountNumbering { CUSTOM = 1 }

    internal enum AmountDisplayingType { LIST = 6 }

    internal enum StatusMessagesId { INVALID_AMOUNT_ENTERED_TRY_AGAIN = 67, BILL_ALREADY_PAYED = 69 }

    internal enum MessageDirectionType { PosSrv = 998, PosWay = 999 }

    internal enum DeviceAttributeAction { TOUCH = 3, TOUCH_RESPONSE_POSWAY = 998 }

    internal enum QueryMode { NUMERIC = 1, MESSAGE_WITH_TIME = 5, MENU = 6 }

    internal enum QueryTargetType { DEVICE = 1 }

    internal enum TouchIdType { TABLE = 22, FUNCTIONS_MENU = 70 }

    /// <summary>
    /// STC_TYPE_KEYS has no literal twin; it is a type no other screen uses.
    /// </summary>
    internal enum DaTypes { STC_TYPE_KEYS = 997, STC_TYPE_ECR_INPUT = 998, STC_TYPE_T2RACOMMAND = 999 }

    internal enum DaInTypes { LINX_ACT_ECR_ACT = 998 }

    internal enum EcrInputActions { VT_INP_ALPHANUM = 3 }

    internal enum InputActions { CM_ANY_KEY = 1 }

    /// <summary>
    /// 67 is the reply id of the Cancel key on the input screens.
    /// </summary>
    internal enum MenuInput { Cancel = 67 }

    internal enum LocalResultCardResult { MODE_CARD_REMOVED = 2 }

    internal enum PinpadResultCodes { PINPAD_USERABORTED = 2 }

    /// <summary>
    /// Query ids of the input screens. FREESALE, FREESALEREFUND and REFUNDBYTRANSACTION have no
    /// literal twin; they are ids no screen uses for anything else.
    /// </summary>
    internal enum QueryCommands
    {
        AMOUNT = 12,
        SHUTDOWNAPP = 24,
        CASHIERID = 51,
        CHECKID = 52,
        FREESALE = 53,
        FREESALEREFUND = 54,
        REFUNDBYTRANSACTION = 56
    }

    /// <summary>
    /// The admin code InitCommand.Cancel sends to leave pay at table.
    /// </summary>
    internal enum AdminCommand { ExitAdminMode = 12603 }

    internal static class CommandCode
    {
        public const int ADMIN_REPRINT_LAST_RECEIPT = 12604;
    }

    internal static class SettingsKey
    {
        public const string LoginType = "LoginType";
    }
}
