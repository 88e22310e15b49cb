using System.Data;
using System.Data.SqlClient;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// 标识一个支持由一个IDataRecord对象进行初始化的对象
    /// </summary>
    public interface IDataRecordLoadable
    {
        /// <summary>
        /// 用给定的IDataRecord对象来初始化当前的对象
        /// </summary>
        /// <param name="dr"></param>
        void Load(IDataRecord dr);

    }
}
