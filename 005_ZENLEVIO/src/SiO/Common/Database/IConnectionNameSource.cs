namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// 标识一个连接名的提供者
    /// </summary>
    public interface IConnectionNameSource
    {
        /// <summary>
        /// 取得连接串的名称
        /// </summary>
        /// <returns></returns>
        string GetConnectionName();
    }
}
