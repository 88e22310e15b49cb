using System.Data;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// 标识一个支持由一个DataRow对象进行初始化的对象
    /// </summary>
    public interface IDataRowLoadable
    {
        /// <summary>
        /// 用给定的DataRow对象来初始化当前的对象
        /// </summary>
        /// <param name="dr"></param>
        void Load(DataRow dr);
    }
}
