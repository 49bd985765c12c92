/*
 * Declares shared constants and enumerations with no behaviour and no state. String keys and
 * operator names are held as const or static readonly fields. The enums either give explicit
 * numbers or take implicit ones from their declaration order, and those numbers fix how each
 * member converts to and from an integer.
 */
using System;

namespace Privaro.Channels.Business.Enums
{
    public static class AckMessageOptionsKey
    {
        /// <summary>
        /// Unlike the const strings below, this is static readonly, so its value is read at run
        /// time and is not copied into assemblies that use it.
        /// </summary>
        public static readonly String HasReadAck = "HAS_READ_ACK";
    }

    public enum AckMessageType
    {
        DELIVERY = 0,
        READ = 1
    }

    public enum AlertType
    {
        IMAGE = 0,
        TEXT = 1,
        MODEL = 2
    }

    public enum AuthMethodType
    {
        INTEGRATED = 0,
        AUTHSERVER = 1,
        KEYCLOAK = 2
    }

    /// <summary>
    /// A struct with no instance fields that serves only as a holder of const strings; a value of
    /// this type carries no data.
    /// </summary>
    public struct AuthenticationMode
    {
        public const String Internal = "internal";
        public const String External = "external";
    }

    /// <summary>
    /// The comparison operators use short names (lt, lte, gt, gte), while every other entry spells
    /// its name out in full.
    /// </summary>
    public struct ColumnFilterOperatorType
    {
        public const String Contains = "contains";
        public const String StartWith = "startsWith";
        public const String Equal = "equals";
        public const String NotEqual = "notEquals";
        public const String In = "in";
        public const String NotContains = "notContains";
        public const String NotStartWith = "notStartsWith";
        public const String Less = "lt";
        public const String LessOrEqual = "lte";
        public const String Greater = "gt";
        public const String GreaterOrEqual = "gte";
        public const String EmptyOrNull = "emptyOrNull";
        public const String Empty = "empty";
        public const String EqualOrNull = "equalsOrNull";
        public const String Null = "null";
        public const String NotNull = "notNull";
        public const String NotEmptyOrNull = "notEmptyOrNull";
        public const String DateBetween = "dateBetween";
    }

    public static class CustomClaimType
    {
        public const String CompanyIdentifier = "company_identifier";
        public const String CompanyDatabaseName = "company_database_name";
        public const String AuthenticationMode = "authentication_mode";
        public const String UserIdentifier = "user_identifier";
        public const String DomainName = "domain_name";
        public const String Version = "version";
        public const String Timezone = "timezone";
        public const String Mobile = "mobile";
        public const String Public = "public";
    }

    public enum DashboardPluginComponentDataType
    {
        NOTIFICATION_PUBLISH = 0,
        WALLPAPER_PUBLISH = 1,
        ALERT_PUBLISH = 2,
        LOCKSCREEN_PUBLISH = 3
    }

    /// <summary>
    /// Values are not contiguous: 13 is skipped, and 136 to 138 follow 34. Casting any other int
    /// still yields an ErrorCode, because C# does not range-check enum conversions.
    /// </summary>
    public enum ErrorCode
    {
        UNKNOWN_EXCEPTION = 0,
        DUPLICATE_NAME = 1,
        ITEM_DOESNT_EXIST = 2,
        ID_INVALID = 3,
        CANT_DELETE_OR_UPDATE_ADMINISTRATOR = 4,
        DUPLICATE_IDENTIFIER = 5,
        DUPLICATE_DATABASE_NAME = 6,
        CANT_DELETE_CONNECTED_CONSUMERS = 7,
        CRITERION_USED_IN_TARGET = 8,
        CRITERIA_USED_IN_TARGET = 9,
        LICENSE_INVALID = 10,
        LICENSE_TOOMANYCONSUMERS = 11,
        UNKNOWN_DELETE_COMPANY_ERROR = 12,
        LICENSE_EXPIRED = 14,
        LICENSE_EVALUATION_PERIOD_ENDED = 15,
        LICENSE_INCORRECT_SIGNATURE = 16,
        LICENSE_ILLEGAL_CONSUMERS_COUNT = 17,
        TARGET_USED = 18,
        TARGETS_USED = 19,
        UNKNOWN_DASHBOARD_COMPONENT_TYPE = 20,
        INVALID_LINK = 21,

        INVALID_AGENT_TOKEN = 22,
        INVALID_USER_TABLE_COLUMNS_PREFERENCES = 23,
        INVALID_RECURRENCE = 24,
        INVALID_CSV_FORMAT = 25,
        CRITERION_USED_IN_SCOPE = 26,
        CRITERION_USED_IN_TARGET_AND_SCOPE = 27,
        CRITERIA_USED_IN_SCOPE = 28,
        CRITERIA_USED_IN_SCOPE_AND_TARGET = 29,
        INVALID_COMPANY_CONFIGURATION = 30,
        INVALID_SSO_TOKEN = 31,
        MISSING_CRITERION_IN_TARGET = 32,
        MISSING_ROLES_IN_USER = 33,
        AUTHENTICATION_FAILED = 34,
        APPLICATION_IDENTITY_APIKEY_INVALID = 136,
        APPLICATION_IDENTITY_BAD_URI = 137,
        APPLICATION_IDENTITY_SERVER_UNREACHABLE = 138,

        /// <summary>
        /// These entries reuse HTTP status numbers, declared out of numeric order, so 400 comes
        /// after 404.
        /// </summary>
        UNAUTHORIZED = 401,
        FORBIDDEN = 403,
        ERROR_ITEM_NOT_FOUND = 404,
        INVALID_DATA = 400,
        UNPROCESSABLE_ENTITY = 422,
        ERROR_OPERATION_CONFLICT = 409
    }

    public enum IdpType
    {
        MOBILE=0,
        CONSOLE=1
    }

    /// <summary>
    /// Const strings are compiled into any assembly that reads them, so changing one takes effect
    /// there only after that assembly is rebuilt.
    /// </summary>
    public struct License
    {
        public const String CHANNELS_CURRENT_VERSION = "2.2.3";
        public const String CHANNELS_PRODUCT_NAME = "Channels";
    }

    public enum MessageType
    {
        /// <summary>
        /// With no explicit numbers, the members take 0 to 7 in order. UNKWOWN is 0, which is also
        /// the default of an unset field, and inserting a member shifts every later value.
        /// </summary>
        UNKWOWN,
        LOCKSCREEN,
        WALLPAPER,
        NOTIFICATION,
        CRITERIASCRIPT,
        CONNECTIONID,
        PING,
        ALERT
    }

    /// <summary>
    /// Implicit numbering makes BCRYPT 0, so an unset field reads as BCRYPT.
    /// </summary>
    public enum PasswordHashingMethod
    {
        BCRYPT,
        ARGON2
    }

    public enum PreferencesTablesType
    {
        LICENSES = 0,
    }

    /// <summary>
    /// Numbers rise as priority falls: HIGH is 0 and LOW is 2.
    /// </summary>
    public enum Priority
    {
        HIGH = 0,
        NORMAL = 1,
        LOW = 2,
    }

    /// <summary>
    /// These numbers differ from PublishType. Alert is 0 here while ALERT is 5 there, so casting
    /// one enum's integer to the other picks a different kind.
    /// </summary>
    public enum PublicationType
    {
        Alert = 0,
        Lockscreen = 1,
        Notification = 2,
        Wallpaper = 3,
    }

    public enum PublishStatus
    {
        /// <summary>
        /// ENDED is -1, so numerically the states order as ended, then in progress, then coming
        /// soon. The default of 0 is IN_PROGRESS.
        /// </summary>
        ENDED = -1,
        IN_PROGRESS = 0,
        COMING_SOON = 1
    }

    public enum PublishType
    {
        NOTIFICATION_AGENT = 0,
        NOTIFICATION_MOBILE = 1,
        NOTIFICATION = 2,
        WALLPAPER = 3,
        LOCKSCREEN = 4,
        ALERT = 5,
    }

    /// <summary>
    /// Implicitly numbered, so DAILY is 0 and is the default.
    /// </summary>
    public enum RecurrenceType
    {
        DAILY,
        WEEKLY,
        MONTHLY
    }

    public enum SchedulerJobType
    {
        END_OCCURRENCE = 0,
        RECURRENCE = 1,
        SCHEDULE = 2
    }

    public struct UsageName
    {
        public const String Application = "channels";
    }
}
