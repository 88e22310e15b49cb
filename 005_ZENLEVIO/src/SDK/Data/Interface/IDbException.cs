using System;

namespace ZENLEVIO.SDK.Data.Interface
{
    /// <summary>
    /// DBException接口，它定義DBException遵守的規則
    /// </summary>
    public interface IDbException
    {
        #region 屬性(Properties)
        #region 接口IDbException屬性(Properties)

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        System.Collections.IDictionary Data { get; }

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        string HelpLink { get; }

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        System.Exception InnerException { get; }

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        string Message { get; }

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        string Source { get; }

        /// <summary>
        /// 接口IDbException屬性(Properties)
        /// </summary>
        string StackTrace { get; }

        /// <summary>
        /// IDbException TargetSite返回屬性 {此Method堆棧的屬性}
        /// </summary>
        /// <example>
        /// TargetSite屬性 返回方法{method}堆棧的屬性
        /// </example>
        System.Reflection.MethodBase TargetSite { get; }
        #endregion

        #region IDbException的屬性
        /// <summary>
        /// IDbException返回ErrorCode屬性 {Return指令執行返回值}
        /// </summary>
        /// <example>
        /// ErrorCode屬性 返回Return指令執行返回值
        /// </example>
        int  ErrorCode { get; }
        /// <summary>
        /// IDbException返回Command屬性 {返回執行的Command}
        /// </summary>
        /// <example>
        /// Command屬性 返回執行的Command
        /// </example>
        System.Data.IDbCommand Command { get; }
        #endregion
        #endregion
    }
}

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// One contract covers building, parsing and naming connection strings. Calls to
    /// BuildConnectionString and ParseConnectionString are paired by the shared
    /// ConnectStringBuildInfo type. GetBuilder hands out a mutable DbConnectionStringBuilder,
    /// either empty or seeded from a given string. SyncRoot exposes an object callers can lock on
    /// when they share one instance across threads.
    /// </summary>
    public interface IConnectStringManager
    {
        /// <summary>
        /// The prefix has a public setter, so it can change while the manager is in use. Callers
        /// that read it together with GetConnectionString on a shared instance can hold SyncRoot so
        /// that both calls see the same prefix.
        /// </summary>
        string ConnectionNamePrefix { get; set; }
        /// <summary>
        /// 创建连接字符串
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        string BuildConnectionString(ConnectStringBuildInfo info);
        /// <summary>
        /// 分析连接字符串，并返回ConnectStringBuildInfo对象
        /// </summary>
        /// <param name="connectString"></param>
        /// <returns></returns>
        ConnectStringBuildInfo ParseConnectionString(string connectString);
        /// <summary>
        /// 使用给定的连接字符串返回DbConnectionStringBuilder对象
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        System.Data.Common.DbConnectionStringBuilder GetBuilder(string connString);
        /// <summary>
        /// 返回一个空的DbConnectionStringBuilder对象
        /// </summary>
        /// <returns></returns>
        System.Data.Common.DbConnectionStringBuilder GetBuilder();
        /// <summary>
        /// 取得连接字符串
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        string GetConnectionString(string name);  
        /// <summary>
        /// 锁对象
        /// </summary>
        object SyncRoot { get; } 
    }
}
