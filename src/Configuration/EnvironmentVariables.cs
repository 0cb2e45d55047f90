/*
 * Defines the names of environment variables used as configuration keys, as string constants
 * grouped into nested static classes by module. Each name uses a double underscore as the level
 * separator, which the .NET environment-variable configuration provider turns into a colon, so
 * Cache__KeyPrefix is read as the configuration path Cache:KeyPrefix. The C# nesting does not
 * always match the key path: some nested classes start their keys at a top-level section, and some
 * flat classes point into another class's section. No code here reads the environment or checks a
 * value; the constants only name keys. The System import is what brings the Obsolete attribute on
 * the retired keys into scope.
 */
using System;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 环境变量配置键定义
/// 方便统一管理和IDE提示
/// </summary>
public static class EnvironmentVariables
{
    /// <summary>
    /// 领域层 (Domain) - Service 项目
    /// 负责业务实体、值对象、接口定义
    /// </summary>
    #region Domain (领域层)

    #region BackendServiceConfig 配置

    /// <summary>
    /// 后端服务标准化模块配置
    /// </summary>
    public static class BackendService
    {
        /// <summary>
        /// Resolves to BackendService:ServiceName. It is a distinct key from Logging__ServiceName,
        /// Core__ServiceName, Grpc__ServiceName, ServiceDiscovery__ServiceName and
        /// Observability__ServiceName, so setting one of these variables leaves the others unset.
        /// Because these are const fields, their text is compiled into every assembly that
        /// references them, and a changed value only takes effect there after those assemblies are
        /// rebuilt.
        /// </summary>
        public const string ServiceName = "BackendService__ServiceName";
        /// <summary>
        /// Inside BackendService this constant named Environment hides System.Environment. Code
        /// added to this class must write System.Environment to reach the runtime API.
        /// </summary>
        public const string Environment = "BackendService__Environment";
        /// <summary>
        /// All the Enable switches from here down sit directly under the BackendService section.
        /// Their values arrive from the environment as text such as "true" or "false", and any
        /// conversion to bool happens where the section is bound, not in this class.
        /// </summary>
        public const string EnableLogging = "BackendService__EnableLogging";
        public const string EnableExceptionHandling = "BackendService__EnableExceptionHandling";
        public const string EnableDependencyInjection = "BackendService__EnableDependencyInjection";
        /// <summary>
        /// This switch lives at BackendService:EnableCaching. The detailed cache keys live in the
        /// separate Cache section further down, so turning this on does not supply any of those
        /// values.
        /// </summary>
        public const string EnableCaching = "BackendService__EnableCaching";
        public const string EnableGrpc = "BackendService__EnableGrpc";
        /// <summary>
        /// EnableGrpc and EnableGrpcClient are separate keys. Setting one does not imply the other.
        /// </summary>
        public const string EnableGrpcClient = "BackendService__EnableGrpcClient";
        public const string EnableServiceDiscovery = "BackendService__EnableServiceDiscovery";
        public const string EnableHealthChecks = "BackendService__EnableHealthChecks";
        public const string EnableResilience = "BackendService__EnableResilience";
        public const string EnableMultiTenancy = "BackendService__EnableMultiTenancy";
        public const string EnableObservability = "BackendService__EnableObservability";
        public const string EnableDistributedLock = "BackendService__EnableDistributedLock";
        public const string EnableEventBus = "BackendService__EnableEventBus";
        public const string EnableBackgroundJobs = "BackendService__EnableBackgroundJobs";
        public const string EnableAuditing = "BackendService__EnableAuditing";
        public const string EnableIdempotency = "BackendService__EnableIdempotency";
        public const string EnableRateLimiting = "BackendService__EnableRateLimiting";
        public const string EnableRealtime = "BackendService__EnableRealtime";
        /// <summary>
        /// Distinct from Captcha__Enabled: this one resolves to BackendService:EnableCaptcha, the
        /// other to Captcha:Enabled, and the two are set independently.
        /// </summary>
        public const string EnableCaptcha = "BackendService__EnableCaptcha";
        public const string EnableImageService = "BackendService__EnableImageService";
        public const string EnableQRCode = "BackendService__EnableQRCode";
        public const string EnableCompression = "BackendService__EnableCompression";
        public const string EnableFileTransfer = "BackendService__EnableFileTransfer";
        public const string EnableGeolocation = "BackendService__EnableGeolocation";
        /// <summary>
        /// The last switch in the BackendService group. A new switch added here needs the same
        /// BackendService__ prefix so that it binds into the same section.
        /// </summary>
        public const string EnableConfigurationChangeNotifier = "BackendService__EnableConfigurationChangeNotifier";
    }

    #endregion

    #endregion // Domain

    /// <summary>
    /// 应用层 (Application) - Application 项目
    /// 负责用例实现、DTO、映射配置
    /// </summary>
    #region Application (应用层)

    #region 映射配置 (Mapping)

    /// <summary>
    /// 映射配置 (Mapping)
    /// </summary>
    public static class Mapping
    {
        /// <summary>
        /// Mapping keys resolve under the Mapping section, for example Mapping:EnableDeepMapping.
        /// </summary>
        public const string EnableDeepMapping = "Mapping__EnableDeepMapping";
        /// <summary>
        /// Separate from JsonSerialization__IgnoreNullValues. The Mapping and JsonSerialization
        /// sections share no keys, so each needs its own variable.
        /// </summary>
        public const string IgnoreNullValues = "Mapping__IgnoreNullValues";
        public const string IgnoreReadOnlyProperties = "Mapping__IgnoreReadOnlyProperties";
        public const string EnableLogging = "Mapping__EnableLogging";
        /// <summary>
        /// Read as text and turned into a number only where the section is bound. This class sets
        /// no default and no range for the value.
        /// </summary>
        public const string MaxRecursionDepth = "Mapping__MaxRecursionDepth";
    }

    #endregion

    #endregion // Application

    /// <summary>
    /// 基础设施层 (Infrastructure) - EntityFramework/SlaveClient 项目
    /// 负责数据库、缓存、外部服务等技术实现
    /// </summary>
    #region Infrastructure (基础设施)

    /// <summary>
    /// RabbitMQ 消息队列配置
    /// </summary>
    public static class RabbitMQ
    {
        /// <summary>
        /// Every RabbitMQ key resolves under the RabbitMQ section. For example,
        /// RabbitMQ__VirtualHost becomes RabbitMQ:VirtualHost.
        /// </summary>
        public const string Host = "RabbitMQ__Host";
        public const string Port = "RabbitMQ__Port";
        public const string UserName = "RabbitMQ__UserName";
        /// <summary>
        /// Only the variable name is held here. The value itself comes from the process environment
        /// at run time.
        /// </summary>
        public const string Password = "RabbitMQ__Password";
        public const string VirtualHost = "RabbitMQ__VirtualHost";
        public const string ExchangeName = "RabbitMQ__ExchangeName";
        public const string QueuePrefix = "RabbitMQ__QueuePrefix";
        public const string PrefetchCount = "RabbitMQ__PrefetchCount";
        public const string MaxRetryAttempts = "RabbitMQ__MaxRetryAttempts";
        /// <summary>
        /// The Seconds unit is carried only by the key name. Parsing, defaults and how this value
        /// relates to MaxRetryDelaySeconds belong to the code that reads the section.
        /// </summary>
        public const string BaseRetryDelaySeconds = "RabbitMQ__BaseRetryDelaySeconds";
        public const string MaxRetryDelaySeconds = "RabbitMQ__MaxRetryDelaySeconds";
        /// <summary>
        /// A flag paired by name with DeadLetterExchangeName on the next line. The two are
        /// independent keys, and setting one does not set the other.
        /// </summary>
        public const string EnableDeadLetterQueue = "RabbitMQ__EnableDeadLetterQueue";
        public const string DeadLetterExchangeName = "RabbitMQ__DeadLetterExchangeName";
        public const string AutoRecoveryIntervalSeconds = "RabbitMQ__AutoRecoveryIntervalSeconds";
        public const string ConnectTimeoutSeconds = "RabbitMQ__ConnectTimeoutSeconds";
    }

    /// <summary>
    /// 缓存配置
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Cache keys resolve under Cache. Cache__KeyPrefix is a different key from
        /// Database__QueryCache__KeyPrefix and DistributedLock__KeyPrefix, so each prefix is
        /// configured on its own.
        /// </summary>
        public const string Type = "Cache__Type";
        public const string ConnectionString = "Cache__ConnectionString";
        /// <summary>
        /// Kept apart from ConnectionString as its own key, Cache:RedisPassword, so the two values
        /// can come from different variables.
        /// </summary>
        public const string RedisPassword = "Cache__RedisPassword";
        public const string RedisDatabase = "Cache__RedisDatabase";
        public const string KeyPrefix = "Cache__KeyPrefix";
        public const string DefaultExpirationSeconds = "Cache__DefaultExpirationSeconds";
        /// <summary>
        /// The key keeps the capitalised TTL spelling. .NET configuration key lookups are
        /// case-insensitive, so a bound property spelled NullValueTtlSeconds would still match
        /// Cache:NullValueTTLSeconds.
        /// </summary>
        public const string NullValueTTLSeconds = "Cache__NullValueTTLSeconds";
        public const string EnableConcurrencyProtection = "Cache__EnableConcurrencyProtection";
        public const string LockWaitTimeoutSeconds = "Cache__LockWaitTimeoutSeconds";
        public const string LockExpirySeconds = "Cache__LockExpirySeconds";
        public const string FallbackToMemory = "Cache__FallbackToMemory";
        public const string LocalCacheMaxItems = "Cache__LocalCacheMaxItems";
        /// <summary>
        /// Unlike most timing keys in this file, ConnectTimeout and SyncTimeout carry no unit in
        /// their names. The unit is fixed wherever they are parsed.
        /// </summary>
        public const string ConnectTimeout = "Cache__ConnectTimeout";
        public const string SyncTimeout = "Cache__SyncTimeout";
        /// <summary>
        /// Resolves to Cache:ExpirationJitterPercent. The value is plain text here, and what counts
        /// as a valid percentage is decided by the reader.
        /// </summary>
        public const string ExpirationJitterPercent = "Cache__ExpirationJitterPercent";
    }

    #region Database 数据库

    /// <summary>
    /// 数据库配置 - Database
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The main and slave connection strings are two separate keys under Database. One being
        /// set says nothing about the other.
        /// </summary>
        public const string MainConnectionString = "Database__MainConnectionString";
        public const string SlaveConnectionString = "Database__SlaveConnectionString";
        /// <summary>
        /// Resolves to Database:DbType. The set of accepted values is not defined in this class.
        /// </summary>
        public const string DbType = "Database__DbType";
        public const string EnableSqlLog = "Database__EnableSqlLog";
        public const string CommandTimeout = "Database__CommandTimeout";
        public const string ConnectionTimeout = "Database__ConnectionTimeout";
        public const string MaxPoolSize = "Database__MaxPoolSize";
        public const string MinPoolSize = "Database__MinPoolSize";
        /// <summary>
        /// This is the scalar Database:EnableCodeFirst. CodeFirst.Enabled below is a different key,
        /// Database:CodeFirst:Enabled, in a subsection of the same section, so the two must be kept
        /// in step by whoever sets them.
        /// </summary>
        public const string EnableCodeFirst = "Database__EnableCodeFirst";
        /// <summary>
        /// Resolves to Database:EnableAudit. It is a different key from
        /// BackendService__EnableAuditing and Logging__Audit__Enabled.
        /// </summary>
        public const string EnableAudit = "Database__EnableAudit";
        public const string EnableSoftDeleteFilter = "Database__EnableSoftDeleteFilter";
        /// <summary>
        /// A Database-level switch. It is separate from SaveInterceptor__EnableTenantIsolation and
        /// BackendService__EnableMultiTenancy.
        /// </summary>
        public const string EnableTenantFilter = "Database__EnableTenantFilter";
    }

    /// <summary>
    /// CodeFirst 建表配置
    /// </summary>
    public static class CodeFirst
    {
        /// <summary>
        /// CodeFirst is declared beside Database rather than inside it. Its keys still carry a
        /// Database__CodeFirst__ prefix, so they resolve to the Database:CodeFirst subsection, for
        /// example Database:CodeFirst:DiffUpdate.
        /// </summary>
        public const string Enabled = "Database__CodeFirst__Enabled";
        public const string CreateDatabase = "Database__CodeFirst__CreateDatabase";
        public const string DiffUpdate = "Database__CodeFirst__DiffUpdate";
        public const string BackupTable = "Database__CodeFirst__BackupTable";
        /// <summary>
        /// Resolves to Database:CodeFirst:TimeoutSeconds. It is not Database__CommandTimeout or
        /// Database__ConnectionTimeout, which sit one level higher.
        /// </summary>
        public const string TimeoutSeconds = "Database__CodeFirst__TimeoutSeconds";
        public const string StopOnError = "Database__CodeFirst__StopOnError";
    }

    /// <summary>
    /// 查询缓存配置
    /// </summary>
    public static class QueryCache
    {
        /// <summary>
        /// Like CodeFirst, QueryCache is a top-level class whose keys sit under Database.
        /// QueryCache.Enabled resolves to Database:QueryCache:Enabled, not to a top-level
        /// QueryCache section.
        /// </summary>
        public const string Enabled = "Database__QueryCache__Enabled";
        public const string DefaultTtlSeconds = "Database__QueryCache__DefaultTtlSeconds";
        public const string KeyPrefix = "Database__QueryCache__KeyPrefix";
        public const string EnableCompression = "Database__QueryCache__EnableCompression";
        /// <summary>
        /// The key name carries no unit. The threshold's unit and its relation to EnableCompression
        /// are decided by the reader of Database:QueryCache.
        /// </summary>
        public const string CompressionThreshold = "Database__QueryCache__CompressionThreshold";
    }

    #endregion

    /// <summary>
    /// Email 邮件模块配置
    /// </summary>
    #region Email 邮件模块

    /// <summary>
    /// SMTP 邮件服务配置
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Smtp is nested inside Email, yet its keys start at Smtp__ rather than Email__Smtp__.
        /// They resolve to a top-level Smtp section such as Smtp:Host, and renaming either C# class
        /// changes nothing about the variable names.
        /// </summary>
        public static class Smtp
        {
            public const string Host = "Smtp__Host";
            public const string Port = "Smtp__Port";
            public const string EnableSsl = "Smtp__EnableSsl";
            public const string UserName = "Smtp__UserName";
            /// <summary>
            /// Only the key name, Smtp:Password, lives here. The value comes from the environment.
            /// </summary>
            public const string Password = "Smtp__Password";
            public const string FromAddress = "Smtp__FromAddress";
            public const string FromName = "Smtp__FromName";
            public const string TimeoutSeconds = "Smtp__TimeoutSeconds";
            /// <summary>
            /// Resolves to Smtp:Enabled, the only on/off key in this group. It sits alongside the
            /// connection keys rather than in a separate section.
            /// </summary>
            public const string Enabled = "Smtp__Enabled";
            public const string EnableRetry = "Smtp__EnableRetry";
            public const string RetryCount = "Smtp__RetryCount";
            /// <summary>
            /// RetryCount and RetryIntervalMs are separate keys with the unit in the name. They are
            /// not shared with Resilience__RetryCount or ServiceDiscovery__RetryCount.
            /// </summary>
            public const string RetryIntervalMs = "Smtp__RetryIntervalMs";
            public const string MaxSendPerMinute = "Smtp__MaxSendPerMinute";
            /// <summary>
            /// The Bytes suffix names the unit. For example, a limit of 10 MiB would be written as
            /// 10485760 in this variable.
            /// </summary>
            public const string MaxAttachmentSizeBytes = "Smtp__MaxAttachmentSizeBytes";
        }
    }

    #endregion

    #region Captcha 验证码

    /// <summary>
    /// Captcha 验证码模块配置
    /// </summary>
    public static class Captcha
    {
        /// <summary>
        /// Captcha keys start under the Captcha section, for example Captcha:ExpirySeconds.
        /// </summary>
        public const string Enabled = "Captcha__Enabled";
        public const string StorageKeyPrefix = "Captcha__StorageKeyPrefix";
        public const string CaptchaType = "Captcha__CaptchaType";
        public const string CodeLength = "Captcha__CodeLength";
        public const string ExpirySeconds = "Captcha__ExpirySeconds";
        public const string IgnoreCase = "Captcha__IgnoreCase";
        /// <summary>
        /// The Image constants are flat members of Captcha, but their keys add an Image level.
        /// ImageWidth resolves to Captcha:Image:Width, so it binds to a nested Image object rather
        /// than to a Captcha property named ImageWidth.
        /// </summary>
        public const string ImageWidth = "Captcha__Image__Width";
        public const string ImageHeight = "Captcha__Image__Height";
        public const string ImageFontSize = "Captcha__Image__FontSize";
        public const string ImageFontFamily = "Captcha__Image__FontFamily";
        public const string ImageAnimation = "Captcha__Image__Animation";
        public const string ImageFrameDelay = "Captcha__Image__FrameDelay";
        public const string ImageInterferenceLineCount = "Captcha__Image__InterferenceLineCount";
        public const string ImageBubbleCount = "Captcha__Image__BubbleCount";
        /// <summary>
        /// BubbleMinRadius and BubbleMaxRadius are independent keys. This class does not tie one
        /// value to the other.
        /// </summary>
        public const string ImageBubbleMinRadius = "Captcha__Image__BubbleMinRadius";
        public const string ImageBubbleMaxRadius = "Captcha__Image__BubbleMaxRadius";
        public const string ImageQuality = "Captcha__Image__Quality";
        public const string ImageTextBold = "Captcha__Image__TextBold";
        /// <summary>
        /// MaxAttempts and AttemptWindowSeconds sit directly under Captcha, not under Image. How
        /// the two combine is decided by the code that reads them.
        /// </summary>
        public const string MaxAttempts = "Captcha__MaxAttempts";
        public const string AttemptWindowSeconds = "Captcha__AttemptWindowSeconds";
        public const string EnableBruteForceProtection = "Captcha__EnableBruteForceProtection";
        public const string EnableGenerationLock = "Captcha__EnableGenerationLock";
        /// <summary>
        /// Separate from EnableGenerationLock on the previous line. Each lock switch has its own
        /// key under Captcha.
        /// </summary>
        public const string EnableValidationLock = "Captcha__EnableValidationLock";
        public const string EnableMetrics = "Captcha__EnableMetrics";
        public const string EnableDistributedMetrics = "Captcha__EnableDistributedMetrics";
        public const string AutoRefreshOnFailure = "Captcha__AutoRefreshOnFailure";
    }

    #endregion

    #region ID 生成器 (IdGenerator)

    /// <summary>
    /// Snowflake ID 生成器配置
    /// </summary>
    public static class IdGenerator
    {
        /// <summary>
        /// Resolves to IdGenerator:WorkerId. Any distinctness of WorkerId and DatacenterId between
        /// running instances has to come from how the variables are set per process, since these
        /// constants only name the keys.
        /// </summary>
        public const string WorkerId = "IdGenerator__WorkerId";
        public const string DatacenterId = "IdGenerator__DatacenterId";
        /// <summary>
        /// The Ms suffix names the unit of IdGenerator:ClockBackwardToleranceMs. The value is
        /// parsed wherever the section is bound.
        /// </summary>
        public const string ClockBackwardToleranceMs = "IdGenerator__ClockBackwardToleranceMs";
    }

    #endregion

    #region EF Core 保存拦截器 (SaveInterceptor)

    /// <summary>
    /// EF Core 保存拦截器配置
    /// </summary>
    public static class SaveInterceptor
    {
        /// <summary>
        /// SaveInterceptor keys resolve under the SaveInterceptor section. They are distinct from
        /// the Database-level soft-delete and tenant filter switches.
        /// </summary>
        public const string Enabled = "SaveInterceptor__Enabled";
        public const string AutoGenerateId = "SaveInterceptor__AutoGenerateId";
        public const string RecordUserName = "SaveInterceptor__RecordUserName";
        public const string RecordIpAddress = "SaveInterceptor__RecordIpAddress";
        public const string EnableSoftDelete = "SaveInterceptor__EnableSoftDelete";
        public const string EnableTenantIsolation = "SaveInterceptor__EnableTenantIsolation";
        /// <summary>
        /// Resolves to SaveInterceptor:UseUtcTimestamp. It is a key name only; the choice of clock
        /// is made by the reader.
        /// </summary>
        public const string UseUtcTimestamp = "SaveInterceptor__UseUtcTimestamp";
    }

    #endregion

    /// <summary>
    /// 组件容器配置
    /// </summary>
    #region 组件容器配置

    /// <summary>
    /// 依赖注入配置
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// DependencyInjection keys resolve under DependencyInjection. This section is separate
        /// from BackendService__EnableDependencyInjection and Core__EnableDependencyInjection.
        /// </summary>
        public const string EnableLogging = "DependencyInjection__EnableLogging";
        /// <summary>
        /// A single environment variable holds one string. How several namespaces are written
        /// inside it, for example with a separator, is decided by the code that reads
        /// DependencyInjection:ExcludedNamespaces.
        /// </summary>
        public const string ExcludedNamespaces = "DependencyInjection__ExcludedNamespaces";
        public const string EnableNamedServices = "DependencyInjection__EnableNamedServices";
    }

    #endregion

    /// <summary>
    /// Secure 安全模块配置
    /// </summary>
    #region Secure 安全模块

    /// <summary>
    /// 统一 Security 模块配置
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// 统一配置 - 启用开关
        /// </summary>
        public static class Unified
        {
            /// <summary>
            /// The Unified class name does not appear in the keys. EnableDataMasking resolves to
            /// Security:EnableDataMasking, directly under the Security section.
            /// </summary>
            public const string EnableDataMasking = "Security__EnableDataMasking";
            public const string EnableEncryption = "Security__EnableEncryption";
            /// <summary>
            /// Any reference to this constant produces a compiler warning, not an error, because
            /// the attribute gives a message without the error flag. The string still compiles and
            /// can still be passed around.
            /// </summary>
            [Obsolete("SensitiveDetection 模块已移除，此环境变量不再生效。")]
            public const string EnableSensitiveDetection = "Security__EnableSensitiveDetection";
            /// <summary>
            /// Resolves to Security:EnablePasswordHasher. It is separate from the PasswordHasher
            /// section, whose keys start at PasswordHasher__.
            /// </summary>
            public const string EnablePasswordHasher = "Security__EnablePasswordHasher";
        }

        /// <summary>
        /// 数据脱敏配置
        /// </summary>
        public static class DataMasking
        {
            /// <summary>
            /// DataMasking, FieldEncryption and PasswordHasher are nested in Security in C#, but
            /// their keys begin at their own names. For example, DataMasking:MaskChar is a
            /// top-level section, independent of Security:EnableDataMasking.
            /// </summary>
            public const string Enabled = "DataMasking__Enabled";
            /// <summary>
            /// Resolves to DataMasking:MaskChar. It is a different key from
            /// Logging__Masking__MaskChar, so log masking and data masking can use different
            /// characters.
            /// </summary>
            public const string MaskChar = "DataMasking__MaskChar";
        }

        /// <summary>
        /// 敏感词检测配置 - 已移除
        /// </summary>
        [Obsolete("SensitiveDetection 模块已移除，此环境变量类不再生效。")]
        public static class SensitiveDetection
        {
            /// <summary>
            /// The whole class carries Obsolete, so writing SensitiveDetection.Enabled or any other
            /// member warns through the class reference as well.
            /// </summary>
            public const string Enabled = "SensitiveDetection__Enabled";
            public const string DefaultMode = "SensitiveDetection__DefaultMode";
            public const string ReplacementChar = "SensitiveDetection__ReplacementChar";
            public const string AllowNull = "SensitiveDetection__AllowNull";
        }

        /// <summary>
        /// 字段加密配置
        /// </summary>
        public static class FieldEncryption
        {
            public const string Enabled = "FieldEncryption__Enabled";
            /// <summary>
            /// Only the variable name FieldEncryption__Key is held here, never the key material
            /// itself.
            /// </summary>
            public const string Key = "FieldEncryption__Key";
            /// <summary>
            /// Resolves to FieldEncryption:EncryptedPrefix. It is not the same key as
            /// Configuration__EncryptedPrefix, so the two prefixes are set separately.
            /// </summary>
            public const string EncryptedPrefix = "FieldEncryption__EncryptedPrefix";
        }

        /// <summary>
        /// 密码哈希配置
        /// </summary>
        public static class PasswordHasher
        {
            public const string Algorithm = "PasswordHasher__Algorithm";
            /// <summary>
            /// Resolves to PasswordHasher:WorkFactor. What range is accepted depends on the
            /// Algorithm value read by the hasher, not on anything in this class.
            /// </summary>
            public const string WorkFactor = "PasswordHasher__WorkFactor";
        }
    }

    #endregion

    /// <summary>
    /// ExceptionHandler 异常处理模块配置
    /// </summary>
    #region ExceptionHandler 异常处理

    /// <summary>
    /// 全局异常响应处理中间件配置
    /// </summary>
    public static class ExceptionHandler
    {
        /// <summary>
        /// ExceptionHandler keys resolve under ExceptionHandler, for example
        /// ExceptionHandler:ShowDetails.
        /// </summary>
        public const string ShowDetails = "ExceptionHandler__ShowDetails";
        public const string LogStackTrace = "ExceptionHandler__LogStackTrace";
        public const string IncludeTraceId = "ExceptionHandler__IncludeTraceId";
        public const string DefaultErrorMessage = "ExceptionHandler__DefaultErrorMessage";
        /// <summary>
        /// A different key from Validation__EnableConsoleLog. Each module has its own console
        /// switch.
        /// </summary>
        public const string EnableConsoleLog = "ExceptionHandler__EnableConsoleLog";
        /// <summary>
        /// LogRequestBody and LogRequestHeaders here are distinct from the RequestLogging__ keys of
        /// the same names, which resolve under RequestLogging.
        /// </summary>
        public const string LogRequestBody = "ExceptionHandler__LogRequestBody";
        public const string LogRequestHeaders = "ExceptionHandler__LogRequestHeaders";
    }

    #endregion

    /// <summary>
    /// 服务发现模块配置
    /// </summary>
    #region 服务发现模块 (ServiceDiscovery)

    /// <summary>
    /// Consul 服务发现配置
    /// </summary>
    public static class ServiceDiscovery
    {
        /// <summary>
        /// ServiceDiscovery keys resolve under ServiceDiscovery, for example
        /// ServiceDiscovery:ConsulAddress.
        /// </summary>
        public const string ConsulAddress = "ServiceDiscovery__ConsulAddress";
        /// <summary>
        /// Only the variable name is held here. The token value comes from the environment.
        /// </summary>
        public const string ConsulToken = "ServiceDiscovery__ConsulToken";
        public const string Datacenter = "ServiceDiscovery__Datacenter";
        public const string Namespace = "ServiceDiscovery__Namespace";
        public const string Partition = "ServiceDiscovery__Partition";
        public const string HttpTimeoutSeconds = "ServiceDiscovery__HttpTimeoutSeconds";
        public const string ServiceName = "ServiceDiscovery__ServiceName";
        public const string ServiceId = "ServiceDiscovery__ServiceId";
        public const string ServiceAddress = "ServiceDiscovery__ServiceAddress";
        /// <summary>
        /// ServicePort and ServiceGrpcPort are separate keys. One does not default to the other
        /// here, and Grpc__DefaultGrpcPortOverride is a third, unrelated key.
        /// </summary>
        public const string ServicePort = "ServiceDiscovery__ServicePort";
        public const string ServiceGrpcPort = "ServiceDiscovery__ServiceGrpcPort";
        /// <summary>
        /// The interval, timeout and deregistration keys each carry their unit in the name: seconds
        /// for the first two and minutes for DeregisterCriticalServiceAfterMinutes.
        /// </summary>
        public const string HealthCheckIntervalSeconds = "ServiceDiscovery__HealthCheckIntervalSeconds";
        public const string HealthCheckTimeoutSeconds = "ServiceDiscovery__HealthCheckTimeoutSeconds";
        public const string HealthCheckPath = "ServiceDiscovery__HealthCheckPath";
        public const string DeregisterCriticalServiceAfterMinutes = "ServiceDiscovery__DeregisterCriticalServiceAfterMinutes";
        public const string EnableCache = "ServiceDiscovery__EnableCache";
        public const string CacheExpirationSeconds = "ServiceDiscovery__CacheExpirationSeconds";
        /// <summary>
        /// Retry keys scoped to ServiceDiscovery. They do not share values with
        /// Resilience__RetryCount or Smtp__RetryCount.
        /// </summary>
        public const string RetryCount = "ServiceDiscovery__RetryCount";
        public const string RetryIntervalMs = "ServiceDiscovery__RetryIntervalMs";
    }

    #endregion

    /// <summary>
    /// 序列化模块配置
    /// </summary>
    #region 序列化模块 (Serialization)

    /// <summary>
    /// JSON 序列化全局配置
    /// </summary>
    public static class JsonSerialization
    {
        /// <summary>
        /// JsonSerialization keys resolve under JsonSerialization. The accepted text for
        /// PropertyNamingPolicy, GuidFormat and EnumNamingPolicy is decided by the binder.
        /// </summary>
        public const string PropertyNamingPolicy = "JsonSerialization__PropertyNamingPolicy";
        public const string WriteIndented = "JsonSerialization__WriteIndented";
        public const string IgnoreNullValues = "JsonSerialization__IgnoreNullValues";
        public const string GuidFormat = "JsonSerialization__GuidFormat";
        public const string EnumNamingPolicy = "JsonSerialization__EnumNamingPolicy";
        public const string AllowReadingFromString = "JsonSerialization__AllowReadingFromString";
        public const string SupportTimestamp = "JsonSerialization__SupportTimestamp";
        /// <summary>
        /// IgnoreReadOnlyProperties exists both here and in Mapping as two separate keys. Each
        /// section reads only its own.
        /// </summary>
        public const string IgnoreReadOnlyProperties = "JsonSerialization__IgnoreReadOnlyProperties";
        public const string IgnoreReadOnlyFields = "JsonSerialization__IgnoreReadOnlyFields";
        public const string IncludeFields = "JsonSerialization__IncludeFields";
        public const string PropertyNameCaseInsensitive = "JsonSerialization__PropertyNameCaseInsensitive";
    }

    #endregion

    /// <summary>
    /// 参数验证模块配置
    /// </summary>
    #region 参数验证模块 (Validation)

    /// <summary>
    /// 验证规则全局配置
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// Validation keys resolve under Validation, for example Validation:EmailPattern.
        /// </summary>
        public const string EnableConsoleLog = "Validation__EnableConsoleLog";
        /// <summary>
        /// The pattern arrives as plain text under Validation:PhonePattern. This class neither
        /// compiles nor checks it.
        /// </summary>
        public const string PhonePattern = "Validation__PhonePattern";
        public const string IdCardPattern = "Validation__IdCardPattern";
        public const string EmailPattern = "Validation__EmailPattern";
        public const string UrlPattern = "Validation__UrlPattern";

        /// <summary>
        /// Unlike Email.Smtp, this nested class does add its own level. RequireDigit resolves to
        /// Validation:Password:RequireDigit.
        /// </summary>
        public static class Password
        {
            public const string RequireUppercase = "Validation__Password__RequireUppercase";
            public const string RequireLowercase = "Validation__Password__RequireLowercase";
            public const string RequireDigit = "Validation__Password__RequireDigit";
            public const string RequireSpecialChar = "Validation__Password__RequireSpecialChar";
            /// <summary>
            /// MinLength and MaxLength are independent keys. This class does not require MinLength
            /// to be at most MaxLength.
            /// </summary>
            public const string MinLength = "Validation__Password__MinLength";
            public const string MaxLength = "Validation__Password__MaxLength";
            /// <summary>
            /// The allowed special characters are held as one string value. Characters that the
            /// shell treats specially have to be quoted when the variable is set.
            /// </summary>
            public const string SpecialChars = "Validation__Password__SpecialChars";
        }
    }

    #endregion

    /// <summary>
    /// 日志模块配置
    /// </summary>
    #region 日志模块 (Logging)

    /// <summary>
    /// 日志核心配置
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Top-level Logging keys resolve directly under Logging, for example Logging:MinimumLevel.
        /// </summary>
        public const string MinimumLevel = "Logging__MinimumLevel";
        public const string ServiceName = "Logging__ServiceName";
        public const string EnableColors = "Logging__EnableColors";
        /// <summary>
        /// The scalar Logging:EnableMasking is distinct from Logging:Masking:Enabled in the Masking
        /// subsection below.
        /// </summary>
        public const string EnableMasking = "Logging__EnableMasking";
        /// <summary>
        /// The scalar Logging:EnableSampling is distinct from Logging:Sampling:Enabled in the
        /// Sampling subsection.
        /// </summary>
        public const string EnableSampling = "Logging__EnableSampling";
        public const string IncludeTimestamp = "Logging__IncludeTimestamp";
        public const string IncludeTraceId = "Logging__IncludeTraceId";
        public const string IncludeUserId = "Logging__IncludeUserId";
        public const string IncludeTenantId = "Logging__IncludeTenantId";

        /// <summary>
        /// Inside Logging the simple name Console refers to this nested class, not System.Console,
        /// and File likewise means the nested File class. Code added to Logging must qualify those
        /// framework types. Keys here add a Console level, such as Logging:Console:SingleLine.
        /// </summary>
        public static class Console
        {
            public const string Enabled = "Logging__Console__Enabled";
            public const string EnableColors = "Logging__Console__EnableColors";
            public const string SingleLine = "Logging__Console__SingleLine";
            public const string OutputTemplate = "Logging__Console__OutputTemplate";
        }

        public static class File
        {
            public const string Enabled = "Logging__File__Enabled";
            public const string LogDirectory = "Logging__File__LogDirectory";
            public const string FileNamePrefix = "Logging__File__FileNamePrefix";
            /// <summary>
            /// MaxFileSizeMB and MaxFileCount are separate keys. The Audit subsection has its own
            /// pair with the same last segments under Logging:Audit.
            /// </summary>
            public const string MaxFileSizeMB = "Logging__File__MaxFileSizeMB";
            public const string MaxFileCount = "Logging__File__MaxFileCount";
            /// <summary>
            /// Resolves to Logging:File:BufferSize. It is a different key from
            /// Logging:GrpcSink:BufferSize.
            /// </summary>
            public const string BufferSize = "Logging__File__BufferSize";
            public const string FlushIntervalSeconds = "Logging__File__FlushIntervalSeconds";
            public const string SkipSystemLogs = "Logging__File__SkipSystemLogs";
        }

        /// <summary>
        /// Audit keys resolve under Logging:Audit. This is not the same as
        /// BackendService__EnableAuditing or Database__EnableAudit.
        /// </summary>
        public static class Audit
        {
            public const string Enabled = "Logging__Audit__Enabled";
            public const string LogDirectory = "Logging__Audit__LogDirectory";
            public const string FileNamePrefix = "Logging__Audit__FileNamePrefix";
            public const string MaxFileSizeMB = "Logging__Audit__MaxFileSizeMB";
            public const string MaxFileCount = "Logging__Audit__MaxFileCount";
            public const string SyncWrite = "Logging__Audit__SyncWrite";
            public const string EnableRemotePush = "Logging__Audit__EnableRemotePush";
            public const string LogReadOperations = "Logging__Audit__LogReadOperations";
        }

        public static class Sampling
        {
            public const string Enabled = "Logging__Sampling__Enabled";
            /// <summary>
            /// TimeWindowSeconds and MaxLogsPerWindow are read as two separate numbers under
            /// Logging:Sampling. How they combine is decided by the sampling code.
            /// </summary>
            public const string TimeWindowSeconds = "Logging__Sampling__TimeWindowSeconds";
            public const string MaxLogsPerWindow = "Logging__Sampling__MaxLogsPerWindow";
        }

        public static class Enricher
        {
            /// <summary>
            /// The member names end in Enricher but the keys do not. EnableEnvironmentEnricher
            /// resolves to Logging:Enricher:EnableEnvironment, so a bound property must use the
            /// key's spelling.
            /// </summary>
            public const string EnableEnvironmentEnricher = "Logging__Enricher__EnableEnvironment";
            public const string EnableMachineInfoEnricher = "Logging__Enricher__EnableMachineInfo";
            /// <summary>
            /// EnvironmentName is its own key. It is separate from BackendService__Environment and
            /// Observability__Environment.
            /// </summary>
            public const string EnvironmentName = "Logging__Enricher__EnvironmentName";
            public const string ApplicationName = "Logging__Enricher__ApplicationName";
        }

        public static class Middleware
        {
            /// <summary>
            /// Each header name is a separate key under Logging:Middleware. The default header text
            /// is not defined in this class.
            /// </summary>
            public const string TraceIdHeaderName = "Logging__Middleware__TraceIdHeaderName";
            public const string TenantIdHeaderName = "Logging__Middleware__TenantIdHeaderName";
            public const string UserIdHeaderName = "Logging__Middleware__UserIdHeaderName";
            public const string ExtractUserFromClaims = "Logging__Middleware__ExtractUserFromClaims";
        }

        public static class Scope
        {
            public const string Enabled = "Logging__Scope__Enabled";
            /// <summary>
            /// Resolves to Logging:Scope:MaxNestingDepth. It is read as text and parsed by the
            /// reader.
            /// </summary>
            public const string MaxNestingDepth = "Logging__Scope__MaxNestingDepth";
        }

        public static class Masking
        {
            public const string Enabled = "Logging__Masking__Enabled";
            public const string MaskChar = "Logging__Masking__MaskChar";
            /// <summary>
            /// MaskChar and MaskLength live under Logging:Masking. They are distinct from
            /// DataMasking__MaskChar.
            /// </summary>
            public const string MaskLength = "Logging__Masking__MaskLength";
        }

        public static class Formatter
        {
            public const string FormatType = "Logging__Formatter__FormatType";
            public const string IncludeTimestamp = "Logging__Formatter__IncludeTimestamp";
            public const string TimestampFormat = "Logging__Formatter__TimestampFormat";
            public const string IncludeLogLevel = "Logging__Formatter__IncludeLogLevel";
            public const string IncludeCategory = "Logging__Formatter__IncludeCategory";
            public const string UseShortCategory = "Logging__Formatter__UseShortCategory";
            public const string IncludeExceptionStack = "Logging__Formatter__IncludeExceptionStack";
            public const string IncludeContext = "Logging__Formatter__IncludeContext";
            public const string IncludeScopeProperties = "Logging__Formatter__IncludeScopeProperties";
            public const string EnableColors = "Logging__Formatter__EnableColors";
            /// <summary>
            /// The three Json field keys each hold a property name for the JSON output, as separate
            /// values under Logging:Formatter.
            /// </summary>
            public const string JsonTimestampField = "Logging__Formatter__JsonTimestampField";
            public const string JsonMessageField = "Logging__Formatter__JsonMessageField";
            public const string JsonLevelField = "Logging__Formatter__JsonLevelField";
            public const string JsonIndented = "Logging__Formatter__JsonIndented";
        }

        public static class Compression
        {
            public const string Enabled = "Logging__Compression__Enabled";
            public const string Type = "Logging__Compression__Type";
            /// <summary>
            /// Resolves to Logging:Compression:CompressionLevel. The accepted values depend on the
            /// Type key read alongside it.
            /// </summary>
            public const string CompressionLevel = "Logging__Compression__CompressionLevel";
            public const string RetentionDays = "Logging__Compression__RetentionDays";
            public const string CompressOnRotate = "Logging__Compression__CompressOnRotate";
        }

        public static class LevelManager
        {
            public const string Enabled = "Logging__LevelManager__Enabled";
            /// <summary>
            /// Resolves to Logging:LevelManager:AllowRemoteAdjustment. It is separate from Enabled
            /// on the line above.
            /// </summary>
            public const string AllowRemoteAdjustment = "Logging__LevelManager__AllowRemoteAdjustment";
        }

        public static class Routing
        {
            public const string Enabled = "Logging__Routing__Enabled";
            /// <summary>
            /// One variable carries the whole default sink setting as a single string. Its list
            /// format is set by the routing code.
            /// </summary>
            public const string DefaultSinks = "Logging__Routing__DefaultSinks";
            public const string FallbackToDefault = "Logging__Routing__FallbackToDefault";
        }

        /// <summary>
        /// This is Logging:HealthCheck, singular. It is unrelated to the top-level HealthChecks
        /// section defined later.
        /// </summary>
        public static class HealthCheck
        {
            public const string Enabled = "Logging__HealthCheck__Enabled";
            public const string Tags = "Logging__HealthCheck__Tags";
        }

        public static class GrpcSink
        {
            public const string Enabled = "Logging__GrpcSink__Enabled";
            public const string ServiceAddress = "Logging__GrpcSink__ServiceAddress";
            public const string ServiceName = "Logging__GrpcSink__ServiceName";
            public const string TimeoutSeconds = "Logging__GrpcSink__TimeoutSeconds";
            public const string RetryCount = "Logging__GrpcSink__RetryCount";
            public const string RetryDelayMs = "Logging__GrpcSink__RetryDelayMs";
            /// <summary>
            /// FallbackToLocal and FallbackFilePath are separate keys under Logging:GrpcSink.
            /// Setting the path does not turn the fallback on.
            /// </summary>
            public const string FallbackToLocal = "Logging__GrpcSink__FallbackToLocal";
            public const string FallbackFilePath = "Logging__GrpcSink__FallbackFilePath";
            public const string BufferSize = "Logging__GrpcSink__BufferSize";
            public const string BatchSize = "Logging__GrpcSink__BatchSize";
        }
    }

    #endregion

    /// <summary>
    /// Core 核心模块配置
    /// </summary>
    #region Core 核心模块

    public static class Core
    {
        /// <summary>
        /// Core keys resolve under Core. Core:ServiceName is yet another service-name key, apart
        /// from the BackendService and Logging ones.
        /// </summary>
        public const string ServiceName = "Core__ServiceName";
        public const string Version = "Core__Version";
        /// <summary>
        /// Distinct from BackendService__EnableDependencyInjection. The two switches are set
        /// separately.
        /// </summary>
        public const string EnableDependencyInjection = "Core__EnableDependencyInjection";
        public const string EnableConfigurableOptions = "Core__EnableConfigurableOptions";
    }

    #endregion // Core

    /// <summary>
    /// 组件动态加载模块配置
    /// </summary>
    #region 组件动态加载 (Component)

    /// <summary>
    /// 组件加载行为配置
    /// </summary>
    public static class Component
    {
        public const string EnableMetrics = "Component__EnableMetrics";
        public const string EnableEvents = "Component__EnableEvents";
        public const string EnableTracing = "Component__EnableTracing";
        /// <summary>
        /// Resolves to Component:LoadTimeoutSeconds. The seconds unit is only in the name.
        /// </summary>
        public const string LoadTimeoutSeconds = "Component__LoadTimeoutSeconds";
        public const string ValidateDependenciesOnStart = "Component__ValidateDependenciesOnStart";
        /// <summary>
        /// Resolves to Component:ContinueOnError. It is separate from ValidateDependenciesOnStart,
        /// so each behaviour is switched on its own.
        /// </summary>
        public const string ContinueOnError = "Component__ContinueOnError";
    }

    /// <summary>
    /// 配置加密模块配置
    /// </summary>
    #region 配置加密模块 (Configuration)

    public static class Configuration
    {
        /// <summary>
        /// The Configuration class here is EnvironmentVariables.Configuration. Inside
        /// EnvironmentVariables, the name Configuration refers to this class rather than to the
        /// enclosing SyleZo.Core.Configuration namespace.
        /// </summary>
        public const string ValidateOnStart = "Configuration__ValidateOnStart";
        public const string EnableLogging = "Configuration__EnableLogging";
        public const string EncryptedPrefix = "Configuration__EncryptedPrefix";
        /// <summary>
        /// The environment-variable form of the encryption key name. Only the name is held here,
        /// never the key material.
        /// </summary>
        public const string EncryptionKey = "Configuration__EncryptionKey";
        /// <summary>
        /// The same key as EncryptionKey, written in the colon form that configuration indexers use
        /// after the provider has replaced the double underscore. It is internal, so only code in
        /// this assembly can use it.
        /// </summary>
        internal const string EncryptionKeyPath = "Configuration:EncryptionKey";
        /// <summary>
        /// Resolves to Configuration:ThrowOnConversionError. It is a separate key from
        /// ValidateOnStart.
        /// </summary>
        public const string ThrowOnConversionError = "Configuration__ThrowOnConversionError";
    }

    #endregion

    #region Http 通用模块

    /// <summary>
    /// All WebSocket keys sit flat under Http with a WebSocket prefix in each name, for example
    /// Http:WebSocketReceiveBufferSize. There is no WebSocket subsection.
    /// </summary>
    public static class Http
    {
        public const string WebSocketReceiveBufferSize = "Http__WebSocketReceiveBufferSize";
        public const string WebSocketConnectTimeoutSeconds = "Http__WebSocketConnectTimeoutSeconds";
        public const string WebSocketKeepAliveIntervalSeconds = "Http__WebSocketKeepAliveIntervalSeconds";
        public const string WebSocketUseDefaultCredentials = "Http__WebSocketUseDefaultCredentials";
        public const string WebSocketEnableReconnect = "Http__WebSocketEnableReconnect";
        /// <summary>
        /// The attempt count and the two delay keys are three separate values. Nothing in this
        /// class keeps ReconnectDelaySeconds below MaxReconnectDelaySeconds.
        /// </summary>
        public const string WebSocketMaxReconnectAttempts = "Http__WebSocketMaxReconnectAttempts";
        public const string WebSocketReconnectDelaySeconds = "Http__WebSocketReconnectDelaySeconds";
        public const string WebSocketMaxReconnectDelaySeconds = "Http__WebSocketMaxReconnectDelaySeconds";
        public const string WebSocketEnableHeartbeat = "Http__WebSocketEnableHeartbeat";
        public const string WebSocketHeartbeatIntervalSeconds = "Http__WebSocketHeartbeatIntervalSeconds";
        public const string WebSocketHeartbeatTimeoutSeconds = "Http__WebSocketHeartbeatTimeoutSeconds";
        /// <summary>
        /// The heartbeat message and the expected response are separate plain-text keys. Any
        /// matching between them is done by the WebSocket code.
        /// </summary>
        public const string WebSocketHeartbeatMessage = "Http__WebSocketHeartbeatMessage";
        public const string WebSocketHeartbeatResponse = "Http__WebSocketHeartbeatResponse";
    }

    #endregion

    #endregion // Component

    #region Grpc

    /// <summary>
    /// Top-level Grpc keys resolve under Grpc, for example Grpc:DefaultTimeoutSeconds.
    /// </summary>
    public static class Grpc
    {
        public const string ServiceName = "Grpc__ServiceName";
        /// <summary>
        /// Resolves to Grpc:DefaultGrpcPortOverride. It is independent of
        /// ServiceDiscovery__ServiceGrpcPort.
        /// </summary>
        public const string DefaultGrpcPortOverride = "Grpc__DefaultGrpcPortOverride";
        public const string EnableHeaderPropagation = "Grpc__EnableHeaderPropagation";
        public const string PropagateAuthorization = "Grpc__PropagateAuthorization";
        public const string PropagateTenant = "Grpc__PropagateTenant";
        public const string PropagateTracing = "Grpc__PropagateTracing";
        public const string DefaultTimeoutSeconds = "Grpc__DefaultTimeoutSeconds";
        public const string EnableRetry = "Grpc__EnableRetry";
        public const string MaxRetryAttempts = "Grpc__MaxRetryAttempts";
        /// <summary>
        /// The initial backoff, maximum backoff and multiplier are three separate keys. How they
        /// combine into a delay is decided by the retry code.
        /// </summary>
        public const string RetryInitialBackoffMs = "Grpc__RetryInitialBackoffMs";
        public const string RetryMaxBackoffMs = "Grpc__RetryMaxBackoffMs";
        public const string RetryBackoffMultiplier = "Grpc__RetryBackoffMultiplier";

        /// <summary>
        /// This nested class adds its own level, so keys read as
        /// Grpc:Client:MaxReceiveMessageSizeMb. The Server class below uses the same last segments
        /// under Grpc:Server.
        /// </summary>
        public static class Client
        {
            /// <summary>
            /// The Mb suffix names the unit. For example, a value of 4 in this key means 4
            /// megabytes once the reader converts it.
            /// </summary>
            public const string MaxReceiveMessageSizeMb = "Grpc__Client__MaxReceiveMessageSizeMb";
            public const string MaxSendMessageSizeMb = "Grpc__Client__MaxSendMessageSizeMb";
            public const string MaxConnectionsPerServer = "Grpc__Client__MaxConnectionsPerServer";
            public const string PooledConnectionIdleTimeoutSeconds = "Grpc__Client__PooledConnectionIdleTimeoutSeconds";
            public const string PooledConnectionLifetimeSeconds = "Grpc__Client__PooledConnectionLifetimeSeconds";
            public const string KeepAlivePingDelaySeconds = "Grpc__Client__KeepAlivePingDelaySeconds";
            public const string KeepAlivePingTimeoutSeconds = "Grpc__Client__KeepAlivePingTimeoutSeconds";
            public const string KeepAlivePingWithoutCalls = "Grpc__Client__KeepAlivePingWithoutCalls";
            public const string EnableCompression = "Grpc__Client__EnableCompression";
            public const string DangerousAcceptAnyServerCertificate = "Grpc__Client__DangerousAcceptAnyServerCertificate";
        }

        /// <summary>
        /// Server keys resolve under Grpc:Server. Their size keys do not share values with the
        /// Client ones.
        /// </summary>
        public static class Server
        {
            public const string MaxReceiveMessageSizeMb = "Grpc__Server__MaxReceiveMessageSizeMb";
            public const string MaxSendMessageSizeMb = "Grpc__Server__MaxSendMessageSizeMb";
            public const string EnableDetailedErrors = "Grpc__Server__EnableDetailedErrors";
            public const string EnableCompression = "Grpc__Server__EnableCompression";
            public const string EnableCallerInfoLogging = "Grpc__Server__EnableCallerInfoLogging";
            public const string SlowRequestThresholdMs = "Grpc__Server__SlowRequestThresholdMs";
            public const string EnableRequestLogging = "Grpc__Server__EnableRequestLogging";
            public const string EnableResponseLogging = "Grpc__Server__EnableResponseLogging";
            /// <summary>
            /// Resolves to Grpc:Server:MaxLogPayloadSize. It is unrelated to
            /// RequestLogging__MaxBodySizeBytes.
            /// </summary>
            public const string MaxLogPayloadSize = "Grpc__Server__MaxLogPayloadSize";
        }
    }

    #endregion

    /// <summary>
    /// Authentication 模块配置
    /// </summary>
    #region 认证模块 (Authentication) - IAppTokenService 大 Token + IAuthService 小 Token

    public static class Auth
    {
        #region AuthModules

        /// <summary>大 Token 服务配置（IAppTokenService）</summary>
        public static class AppToken
        {
            /// <summary>
            /// The Auth class and its nested classes add no Auth level to the keys.
            /// AppToken:SecretKey, Jwt:Issuer and the other keys are each a top-level section.
            /// </summary>
            public const string SecretKey = "AppToken__SecretKey";
            public const string Issuer = "AppToken__Issuer";
            public const string Audience = "AppToken__Audience";
            public const string TokenLifetimeSeconds = "AppToken__TokenLifetimeSeconds";
        }

        #endregion

        #region AuthTokens

        /// <summary>小 Token JWT 配置（IAuthService）</summary>
        public static class Jwt
        {
            /// <summary>
            /// Jwt keys are separate from AppToken keys, so the two token kinds can use different
            /// secrets, issuers and audiences.
            /// </summary>
            public const string SecretKey = "Jwt__SecretKey";
            public const string Issuer = "Jwt__Issuer";
            public const string Audience = "Jwt__Audience";
            /// <summary>
            /// Access and refresh lifetimes are separate keys, both in seconds.
            /// </summary>
            public const string AccessTokenLifetimeSeconds = "Jwt__AccessTokenLifetimeSeconds";
            public const string RefreshTokenLifetimeSeconds = "Jwt__RefreshTokenLifetimeSeconds";
            /// <summary>
            /// Resolves to Jwt:ClockSkewSeconds, a tolerance value in seconds.
            /// </summary>
            public const string ClockSkewSeconds = "Jwt__ClockSkewSeconds";
        }

        #endregion

        #region AppTokenMiddleware (AppToken 中间件)

        public static class AppTokenMiddleware
        {
            /// <summary>
            /// AppTokenMiddleware keys resolve under the top-level AppTokenMiddleware section.
            /// </summary>
            public const string AllowAnonymous = "AppTokenMiddleware__AllowAnonymous";
            public const string ValidateIpWhitelist = "AppTokenMiddleware__ValidateIpWhitelist";
        }

        #endregion

        #region AuthorizationMiddleware (权限验证中间件配置)

        public static class Authorization
        {
            /// <summary>
            /// The accepted text for this behaviour setting is not defined in this class.
            /// </summary>
            public const string SecurityDefineNotFoundBehavior = "Authorization__SecurityDefineNotFoundBehavior";
            public const string EnableSuperAdminBypass = "Authorization__EnableSuperAdminBypass";
            /// <summary>
            /// A seconds value under the top-level Authorization section. It is separate from any
            /// Cache__ expiration key.
            /// </summary>
            public const string TokenParseCacheSeconds = "Authorization__TokenParseCacheSeconds";
        }

        #endregion

        #region TokenAutoRefresh (Token 自动刷新配置)

        /// <summary>Token 自动刷新中间件配置</summary>
        public static class TokenAutoRefresh
        {
            public const string Enabled = "TokenAutoRefresh__Enabled";
            /// <summary>
            /// Resolves to TokenAutoRefresh:RefreshThresholdSeconds. It is separate from
            /// Jwt__AccessTokenLifetimeSeconds.
            /// </summary>
            public const string RefreshThresholdSeconds = "TokenAutoRefresh__RefreshThresholdSeconds";
            public const string RotateRefreshToken = "TokenAutoRefresh__RotateRefreshToken";
        }

        #endregion

        #region TokenBlacklist (Token 黑名单配置)

        /// <summary>Token 黑名单/失效机制配置</summary>
        public static class TokenBlacklist
        {
            public const string Enabled = "TokenBlacklist__Enabled";
            /// <summary>
            /// Resolves to TokenBlacklist:EnableUserTokenVersion. It is a separate switch from
            /// TokenBlacklist:Enabled.
            /// </summary>
            public const string EnableUserTokenVersion = "TokenBlacklist__EnableUserTokenVersion";
        }

        #endregion
    }

    #endregion // Authentication

    /// <summary>
    /// 分布式能力模块配置
    /// </summary>
    #region 分布式能力 (SAGA)

    #region 分布式锁 (DistributedLock)

    /// <summary>
    /// 分布式锁配置
    /// </summary>
    public static class DistributedLock
    {
        /// <summary>
        /// DistributedLock keys resolve under DistributedLock. Its KeyPrefix is separate from the
        /// Cache and QueryCache prefixes.
        /// </summary>
        public const string KeyPrefix = "DistributedLock__KeyPrefix";
        public const string DefaultExpirySeconds = "DistributedLock__DefaultExpirySeconds";
        public const string DefaultWaitTimeoutSeconds = "DistributedLock__DefaultWaitTimeoutSeconds";
        /// <summary>
        /// The retry interval is in milliseconds, while the expiry and wait timeout above are in
        /// seconds.
        /// </summary>
        public const string DefaultRetryIntervalMs = "DistributedLock__DefaultRetryIntervalMs";
        public const string EnableAutoRenewal = "DistributedLock__EnableAutoRenewal";
        /// <summary>
        /// Resolves to DistributedLock:AutoRenewalIntervalSeconds. It is read independently of
        /// EnableAutoRenewal.
        /// </summary>
        public const string AutoRenewalIntervalSeconds = "DistributedLock__AutoRenewalIntervalSeconds";
    }

    #endregion

    #endregion // SAGA

    /// <summary>
    /// GrpcClients 配置 - 服务发现和弹性策略
    /// </summary>
    #region GrpcClients 配置

    /// <summary>
    /// Grpc 客户端服务发现配置
    /// </summary>
    public static class GrpcClients
    {
        /// <summary>
        /// Unlike the other groups, these names start with an extra "SyleZo" segment, so they bind
        /// under the "SyleZo:GrpcClients" section, not a top-level "GrpcClients" one.
        /// </summary>
        public const string UseServiceDiscovery = "SyleZo__GrpcClients__UseServiceDiscovery";
        /// <summary>
        /// Like the other GrpcClients keys, this resolves to SyleZo:GrpcClients:CallerServiceName.
        /// </summary>
        public const string CallerServiceName = "SyleZo__GrpcClients__CallerServiceName";
        public const string EnableResilience = "SyleZo__GrpcClients__EnableResilience";
        public const string LogServiceAddress = "SyleZo__GrpcClients__LogServiceAddress";

        // 服务地址配置 - 各服务 URL
        public const string AuthServiceAddress = "SyleZo__GrpcClients__AuthServiceAddress";
        /// <summary>
        /// Each downstream service address is its own key under SyleZo:GrpcClients. Adding a
        /// service means adding a constant with the same prefix.
        /// </summary>
        public const string NotificationServiceAddress = "SyleZo__GrpcClients__NotificationServiceAddress";
        public const string WorkflowServiceAddress = "SyleZo__GrpcClients__WorkflowServiceAddress";
        public const string AIServiceAddress = "SyleZo__GrpcClients__AIServiceAddress";
        public const string StorageServiceAddress = "SyleZo__GrpcClients__StorageServiceAddress";
    }

    #endregion

    #region HealthChecks (健康检查)

    /// <summary>
    /// Top-level HealthChecks keys. They are unrelated to Logging__HealthCheck.
    /// </summary>
    public static class HealthChecks
    {
        public const string TimeoutSeconds = "HealthChecks__TimeoutSeconds";
        /// <summary>
        /// The four path keys hold route text, for example HealthChecks:LivePath. This class does
        /// not check that the paths differ.
        /// </summary>
        public const string LivePath = "HealthChecks__LivePath";
        public const string ReadyPath = "HealthChecks__ReadyPath";
        public const string DetailPath = "HealthChecks__DetailPath";
        public const string StartupPath = "HealthChecks__StartupPath";
        public const string StartupTimeoutSeconds = "HealthChecks__StartupTimeoutSeconds";
        public const string IncludeExceptionDetails = "HealthChecks__IncludeExceptionDetails";
        public const string RequireAuthorizationForDetails = "HealthChecks__RequireAuthorizationForDetails";
        /// <summary>
        /// Resolves to HealthChecks:AllowParallelExecution, separate from TimeoutSeconds.
        /// </summary>
        public const string AllowParallelExecution = "HealthChecks__AllowParallelExecution";
    }

    #endregion

    #region RateLimiting (限流配置)

    /// <summary>
    /// RateLimiting keys resolve under RateLimiting, with each policy in its own subsection.
    /// </summary>
    public static class RateLimiting
    {
        public const string Enabled = "RateLimiting__Enabled";
        /// <summary>
        /// The Global prefix in the member name stands for a subsection in the key.
        /// GlobalPermitLimit resolves to RateLimiting:GlobalPolicy:PermitLimit, and the Ip, User,
        /// Strict and Relaxed members map the same way to their Policy subsections.
        /// </summary>
        public const string GlobalPermitLimit = "RateLimiting__GlobalPolicy__PermitLimit";
        public const string GlobalWindowSeconds = "RateLimiting__GlobalPolicy__WindowSeconds";
        public const string GlobalQueueLimit = "RateLimiting__GlobalPolicy__QueueLimit";
        public const string GlobalSegmentsPerWindow = "RateLimiting__GlobalPolicy__SegmentsPerWindow";
        public const string IpPermitLimit = "RateLimiting__IpPolicy__PermitLimit";
        public const string IpWindowSeconds = "RateLimiting__IpPolicy__WindowSeconds";
        public const string IpQueueLimit = "RateLimiting__IpPolicy__QueueLimit";
        public const string UserPermitLimit = "RateLimiting__UserPolicy__PermitLimit";
        public const string UserWindowSeconds = "RateLimiting__UserPolicy__WindowSeconds";
        public const string UserQueueLimit = "RateLimiting__UserPolicy__QueueLimit";
        public const string StrictPermitLimit = "RateLimiting__StrictPolicy__PermitLimit";
        public const string StrictWindowSeconds = "RateLimiting__StrictPolicy__WindowSeconds";
        public const string RelaxedPermitLimit = "RateLimiting__RelaxedPolicy__PermitLimit";
        public const string RelaxedWindowSeconds = "RateLimiting__RelaxedPolicy__WindowSeconds";
        public const string RelaxedQueueLimit = "RateLimiting__RelaxedPolicy__QueueLimit";
        /// <summary>
        /// Resolves to RateLimiting:StatusCode. The value is text here and becomes a number only
        /// where it is bound.
        /// </summary>
        public const string StatusCode = "RateLimiting__StatusCode";
        public const string Message = "RateLimiting__Message";
        public const string EnableStatistics = "RateLimiting__EnableStatistics";
        public const string LogRejections = "RateLimiting__LogRejections";
        public const string MaxStatisticsRecords = "RateLimiting__MaxStatisticsRecords";
        /// <summary>
        /// Each whitelist, and TrustedProxies, is one environment variable holding a single string.
        /// The separator used inside that string is decided by the reader.
        /// </summary>
        public const string IpWhitelist = "RateLimiting__IpWhitelist";
        public const string UserWhitelist = "RateLimiting__UserWhitelist";
        public const string EndpointWhitelist = "RateLimiting__EndpointWhitelist";
        public const string TrustedProxies = "RateLimiting__TrustedProxies";
        public const string DistributedFallback = "RateLimiting__DistributedFallback";
        public const string EnableDistributedMetrics = "RateLimiting__EnableDistributedMetrics";
    }

    #endregion

    #region Resilience (弹性容错)

    /// <summary>
    /// Resilience keys resolve under Resilience.
    /// </summary>
    public static class Resilience
    {
        public const string RetryCount = "Resilience__RetryCount";
        public const string RetryIntervalMs = "Resilience__RetryIntervalMs";
        public const string MaxRetryIntervalMs = "Resilience__MaxRetryIntervalMs";
        /// <summary>
        /// The failure ratio is a fractional value under Resilience:CircuitBreakerFailureRatio. Its
        /// valid range is enforced, if at all, by the reader.
        /// </summary>
        public const string CircuitBreakerFailureRatio = "Resilience__CircuitBreakerFailureRatio";
        public const string CircuitBreakerSamplingDurationSeconds = "Resilience__CircuitBreakerSamplingDurationSeconds";
        public const string CircuitBreakerBreakDurationSeconds = "Resilience__CircuitBreakerBreakDurationSeconds";
        public const string CircuitBreakerMinimumThroughput = "Resilience__CircuitBreakerMinimumThroughput";
        /// <summary>
        /// TimeoutSeconds and RequestTimeoutSeconds are two separate keys. Which applies where is
        /// decided by the code that binds them.
        /// </summary>
        public const string TimeoutSeconds = "Resilience__TimeoutSeconds";
        public const string RequestTimeoutSeconds = "Resilience__RequestTimeoutSeconds";
        public const string EnableJitter = "Resilience__EnableJitter";
    }

    #endregion

    /// <summary>
    /// 可观测性模块 (OpenTelemetry)
    /// </summary>
    #region Observability (可观测性)

    public static class Observability
    {
        /// <summary>
        /// Observability keys resolve under Observability. Observability:Environment is separate
        /// from BackendService__Environment and Logging__Enricher__EnvironmentName.
        /// </summary>
        public const string ServiceName = "Observability__ServiceName";
        public const string ServiceVersion = "Observability__ServiceVersion";
        public const string Environment = "Observability__Environment";
        public const string InstanceId = "Observability__InstanceId";
        public const string MeterName = "Observability__MeterName";
        public const string EnableTracing = "Observability__EnableTracing";
        public const string EnableMetrics = "Observability__EnableMetrics";
        public const string OtlpEndpoint = "Observability__OtlpEndpoint";
        /// <summary>
        /// Resolves to Observability:SamplingRatio, a fractional value parsed by the reader.
        /// </summary>
        public const string SamplingRatio = "Observability__SamplingRatio";
        public const string EnableAspNetCoreInstrumentation = "Observability__EnableAspNetCoreInstrumentation";
        public const string EnableHttpClientInstrumentation = "Observability__EnableHttpClientInstrumentation";
        public const string EnableGrpcClientInstrumentation = "Observability__EnableGrpcClientInstrumentation";
        public const string EnableDatabaseInstrumentation = "Observability__EnableDatabaseInstrumentation";
    }

    #endregion

    #region 请求日志模块 (RequestLogging)

    /// <summary>
    /// RequestLogging keys resolve under RequestLogging. They are distinct from the
    /// ExceptionHandler request-logging keys.
    /// </summary>
    public static class RequestLogging
    {
        public const string LogRequestHeaders = "RequestLogging__LogRequestHeaders";
        public const string LogRequestBody = "RequestLogging__LogRequestBody";
        public const string LogResponseBody = "RequestLogging__LogResponseBody";
        /// <summary>
        /// The Bytes suffix names the unit of RequestLogging:MaxBodySizeBytes.
        /// </summary>
        public const string MaxBodySizeBytes = "RequestLogging__MaxBodySizeBytes";
    }

    #endregion

    #region CORS 跨域模块 (DependencyInjection.CrossCutting)

    /// <summary>
    /// Cors keys resolve under Cors. The Web__EnableCors switch is a separate key in the Web
    /// section.
    /// </summary>
    public static class Cors
    {
        public const string PolicyName = "Cors__PolicyName";
        /// <summary>
        /// Origins, headers, exposed headers and methods are each one environment variable holding
        /// a single string. How multiple entries are written inside it is decided by the reader.
        /// </summary>
        public const string WithOrigins = "Cors__WithOrigins";
        public const string WithHeaders = "Cors__WithHeaders";
        public const string WithExposedHeaders = "Cors__WithExposedHeaders";
        public const string WithMethods = "Cors__WithMethods";
        public const string AllowCredentials = "Cors__AllowCredentials";
        /// <summary>
        /// Resolves to Cors:PreflightMaxAge. Unlike most keys here, the name carries no unit.
        /// </summary>
        public const string PreflightMaxAge = "Cors__PreflightMaxAge";
        public const string FixedClientToken = "Cors__FixedClientToken";
        public const string SignalRSupport = "Cors__SignalRSupport";
    }

    #endregion

    #region SecurityHeaders 安全响应头配置

    /// <summary>
    /// SecurityHeaders keys resolve under SecurityHeaders. Web__EnableSecurityHeaders is the
    /// separate on/off key.
    /// </summary>
    public static class SecurityHeaders
    {
        public const string FrameOption = "SecurityHeaders__FrameOption";
        public const string EnableHsts = "SecurityHeaders__EnableHsts";
        /// <summary>
        /// HstsMaxAge carries no unit in its name.
        /// </summary>
        public const string HstsMaxAge = "SecurityHeaders__HstsMaxAge";
        public const string ContentSecurityPolicy = "SecurityHeaders__ContentSecurityPolicy";
    }

    #endregion

    #region Web 统一模块配置

    /// <summary>
    /// Web keys resolve under Web. They are switches, while the detailed settings for CORS, request
    /// logging and security headers live in their own sections above.
    /// </summary>
    public static class Web
    {
        public const string EnableUnifyResult = "Web__EnableUnifyResult";
        /// <summary>
        /// Referencing this constant produces a compiler warning, the same way as the other
        /// Obsolete keys, and the string still compiles.
        /// </summary>
        [Obsolete("DynamicApi 模块已移除，此环境变量不再生效。")]
        public const string EnableDynamicApi = "Web__EnableDynamicApi";
        public const string EnableRequestContext = "Web__EnableRequestContext";
        public const string EnableDetailedErrors = "Web__EnableDetailedErrors";
        public const string EnableModelValidation = "Web__EnableModelValidation";
        public const string EnableExceptionHandler = "Web__EnableExceptionHandler";
        public const string EnableCors = "Web__EnableCors";
        public const string EnableRequestLogging = "Web__EnableRequestLogging";
        public const string EnableSecurityHeaders = "Web__EnableSecurityHeaders";
    }

    #endregion

    #endregion // Infrastructure
}
