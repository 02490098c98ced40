/*
 * Static helpers that each run SQL against the connection string at position sqlIndex in the
 * configuration's connectionStrings collection, opening a new connection per call. scalarQuery,
 * dataCount and nonQuery open the connection and execute directly. dataQuery fills a DataTable
 * through a SqlDataAdapter, and excuteSqlTran runs several statements in one transaction. Each
 * attaches the optional SqlParameter array, runs the command, then clears the parameters so the
 * same array can be passed to a later call, as Jpage.pageBuild does.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Norraria
{
    /// <summary>
    /// Jsql 的摘要说明
    /// </summary>
    ///
    public class Jsql
    {
        /// <summary>
        /// The class holds no state and all of its methods are static, so no instance is needed to
        /// use them.
        /// </summary>
        public Jsql()
        {
        }

        /// <summary>
        /// 聚合函数查询
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlIndex"></param>
        /// <param name="prams"></param>
        /// <returns></returns>
        public static object scalarQuery(string sql, int sqlIndex, params SqlParameter[] prams)

        {
            // sqlIndex is a position in the configured connection strings, not a name; an
            // out-of-range index fails before any SQL runs.
            using (SqlConnection co = new SqlConnection(ConfigurationManager.ConnectionStrings[sqlIndex].ConnectionString))
            {
                SqlCommand com = new SqlCommand(sql, co);
                // A freshly created connection starts closed, so this opens it.
                if (co.State != ConnectionState.Open)
                {
                    co.Open();
                }
                if (prams != null)
                {
                    com.Parameters.AddRange(prams);
                }
                // ExecuteScalar returns the first column of the first row, null when no row comes
                // back, and DBNull when that value is SQL NULL.
                object result = com.ExecuteScalar();
                // Clearing detaches the parameters from this command. A SqlParameter can belong to
                // only one parameter collection at a time, so without this the same array could
                // not be attached to the next command.
                com.Parameters.Clear();
                com.Dispose();
                co.Close();     //这里关闭连接，或者传个值让调用者关
                co.Dispose();           //释放资源
                return result;
            }
        }

        /// <summary>
        /// 统计行数
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="condition"></param>
        /// <param name="sqlIndex"></param>
        /// <param name="prams"></param>
        /// <returns></returns>
        public static object dataCount(string tableName, string condition, int sqlIndex, params SqlParameter[] prams)
        {
            // condition is appended verbatim after where, and any placeholders in it bind to
            // prams. A null or empty condition counts every row.
            string sql = string.IsNullOrEmpty(condition) ? "select count(*) from " + tableName : "select count(*) from " + tableName + " where " + condition;
            using (SqlConnection co = new SqlConnection(ConfigurationManager.ConnectionStrings[sqlIndex].ConnectionString))
            {
                SqlCommand com = new SqlCommand(sql, co);
                if (co.State != ConnectionState.Open)
                {
                    co.Open();
                }
                if (prams != null)
                {
                    com.Parameters.AddRange(prams);
                }
                // count(*) yields a single row, so a successful call returns the count boxed as
                // object.
                object result = com.ExecuteScalar();
                com.Parameters.Clear();
                com.Dispose();
                co.Close();     //这里关闭连接，或者传个值让调用者关
                co.Dispose();           //释放资源
                return result;
            }

        }

        //insert update delete
        /// <summary>
        ///三个非查询函数
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlIndex"></param>
        /// <param name="prams"></param>
        /// <returns></returns>
        public static int nonQuery(string sql, int sqlIndex, params SqlParameter[] prams)
        {
            using (SqlConnection co = new SqlConnection(ConfigurationManager.ConnectionStrings[sqlIndex].ConnectionString))
            {
                SqlCommand com = new SqlCommand(sql, co);
                if (co.State != ConnectionState.Open)
                {
                    co.Open();
                }
                if (prams != null)
                {
                    com.Parameters.AddRange(prams);
                }

                // The returned value is the affected-row count reported by the server for the
                // statement.
                int i = com.ExecuteNonQuery();
                com.Parameters.Clear();
                com.Dispose();
                co.Close();     //这里关闭连接，或者传个值让调用者关
                co.Dispose();           //释放资源
                return i;
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlIndex"></param>
        /// <param name="prams"></param>
        /// <returns></returns>
        public static DataTable dataQuery(string sql, int sqlIndex, params SqlParameter[] prams)
        {
            using (SqlConnection co = new SqlConnection(ConfigurationManager.ConnectionStrings[sqlIndex].ConnectionString))
            {
                SqlCommand com = new SqlCommand(sql, co);
                //断开连接模式 开始
                SqlDataAdapter sda = new SqlDataAdapter(com);//将查询返回的操作放到数据元素适配器
                if (prams != null)
                {
                    com.Parameters.AddRange(prams);
                }
                DataTable dt = new DataTable();//数据元素
                sda.Fill(dt);//填充数据集
                com.Parameters.Clear();
                com.Dispose();
                co.Close();     //这里关闭连接，或者传个值让调用者关
                co.Dispose();           //释放资源
                return dt;

            }

        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。 
        /// </summary> 
        /// <param name="sqlCollec">多条sql语句组成的SQL数组语句</param>
        /// <param name="sqlIndex">配置中connectionStrings的索引</param>
        /// <param name="parms">参数数组</param>
        /// <returns></returns> 
        public static bool excuteSqlTran(string[] sqlCollec, int sqlIndex, params SqlParameter[] parms)
        {
            // flag becomes true only after every statement has run, just before commit.
            bool flag = false;

            using (SqlConnection co = new SqlConnection(ConfigurationManager.ConnectionStrings[sqlIndex].ConnectionString))
            {
                co.Open();
                SqlCommand com = new SqlCommand();
                //用connection创建事务对象SqlTransaction 开启事务模式
                using (SqlTransaction tran = co.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        com.Connection = co;
                        com.Transaction = tran;
                        // One parameter set is attached once and shared by all statements in
                        // sqlCollec, so each statement can reference any of them.
                        if ((parms != null) && (parms.Length > 0))
                        {          
                            com.Parameters.AddRange(parms);
                        }
                        // Statements run in array order on the same command and transaction. An
                        // exception from any of them skips the rest and lands in the catch.
                        for (int i = 0; i < sqlCollec.Length; ++i)
                        {
                            com.CommandText = sqlCollec[i];
                            com.ExecuteNonQuery();
                        }
                        flag = true;
                        tran.Commit(); //提交事务               
                    }
                    catch
                    {
                        // The exception is swallowed: the caller only sees false, and statements
                        // already run in this transaction are rolled back.
                        flag = false;
                        tran.Rollback();

                    }
                }

                // Parameters are cleared after the transaction so the caller's array can be
                // attached to another command.
                com.Parameters.Clear();
                com.Dispose();
                co.Close();     //这里关闭连接，或者传个值让调用者关
                co.Dispose();           //释放资源
                return flag;

            }

        }


    }
}
