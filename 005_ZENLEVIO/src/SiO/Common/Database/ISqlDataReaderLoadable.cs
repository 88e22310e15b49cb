using System.Data.SqlClient;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// 标识一个支持由一个SqlDataReader对象进行初始化的对象
    /// </summary>
    public interface ISqlDataReaderLoadable
    {
        /// <summary>
        /// 用给定的SqlDataReader对象来初始化当前的对象
        /// </summary>
        /// <param name="dr"></param>
        void Load(SqlDataReader dr);
    }
}
