/*
 * Builds one page of query results together with HTML paging links. The first pageBuild reads the
 * page number from the query string through Jinc and counts matching rows with Jsql.dataCount. It
 * then clamps the page, writes previous and next links into pages, and builds a top-N query that
 * skips earlier rows with a not-in subquery on the key, run through Jsql.dataQuery. pSql is both
 * input and output: slot 3 is overwritten with the total row count. The second pageBuild loads
 * every row of a given query and copies out the requested slice in memory.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;

namespace Norraria
{
    /// <summary>
    /// Jpage 的摘要说明
    /// </summary>
    public class Jpage
    {
        /// <summary>
        /// 分页方法的实现，返回的datatable为分页和where条件后返回的DataTable
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="keyField">主键</param>
        /// <param name="field">选择字段 填*代表全查</param>
        /// <param name="strWhere">条件 如果条件为空不用填null即可</param>
        /// <param name="sortField">排序字段</param>
        /// <param name="otherParams">其他条件，比如加密等，没有条件时候为null</param>
        /// <param name="pSql">pSql数组 0、数据库连接索引 1、排序方式，1为正序 2、每页大小 3、总记录数【存回记录】</param>
        /// <param name="pages">输出的分页参数</param>
        /// <param name="param">参数</param>
        /// <returns></returns>
        public static DataTable pageBuild(string tableName, string keyField, string field, string strWhere, string sortField, string otherParams, int[] pSql, ref string pages, params SqlParameter[] param)
        {
            String htmlL;
            String htmlR;
            string sql;
            // The page number comes from the "page" query-string value; a missing, zero or
            // non-integer value falls back to page 1.
            int curpage = !string.IsNullOrEmpty(Jinc.getQuery("page")) && Jinc.getQuery("page") != "0" && Jinc.isInt(Jinc.getQuery("page")) ? int.Parse(Jinc.getQuery("page")) : 1;
            // The total of matching rows is stored into pSql[3], so the caller gets it back
            // through the array, and a null count becomes 0. The same param array is passed to
            // both count calls.
            pSql[3] = Jsql.dataCount(tableName, strWhere, pSql[0], param) == null ? 0 : int.Parse(Jsql.dataCount(tableName, strWhere, pSql[0], param).ToString());
            // The page count is rows divided by page size, rounded up by the remainder check
            // below: 23 rows at 10 per page gives 2, then 3.
            int countPage = pSql[3] / pSql[2];
           
         //语句排序方式
            
            String sord = pSql[1] == 1 ? "asc" : "desc";
          
         //最大页数
            if (pSql[3] % pSql[2] > 0)
            {
                countPage = countPage + 1;
            }
            // A requested page past the end is pulled back to the last page. When there are no
            // rows, countPage is 0 and curpage stays as read.
            if (curpage > countPage && countPage>0)
            {
                curpage = countPage;

            }

           #region 页码数和数据生产

            // On page 1 no rows need skipping, so a plain top-N query is enough, and the first and
            // previous links are rendered without href.
            if (curpage == 1)//第一页
            {
                if (pSql[3] > pSql[2])//这个是总数和分页数对比
                { 
                    // Next and last links only exist when rows exceed one page. otherParams, if
                    // given, is appended after an ampersand so that other query-string values
                    // survive paging.
                    htmlR = string.IsNullOrEmpty(otherParams) ? "<a href=\"?page=" + (curpage + 1).ToString() + "\">下一页</a><a href=\"?page=" + countPage + "\">尾页</a>" : "<a href=\"?page=" + (curpage + 1).ToString() + "&" + otherParams + "\">下一页</a><a href=\"?page=" + countPage + "&" + otherParams + "\">尾页</a>";
                    htmlL = "<a>首页</a><a>上一页</a>";
                }
                else
                {
                    htmlR = "<a>下一页</a><a>尾页</a>";
                    htmlL = "<a>首页</a><a>上一页</a>";
                }
                if (string.IsNullOrEmpty(strWhere))//没有条件 
                {
                    sql = "select top " + pSql[2] + " " + field + " from " + tableName + " order by " + sortField + " " + sord; 
                }
                else//添加条件的情况            
                {
                    sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + strWhere + " order by " + sortField + " " + sord;
                }
            }
            else//不是第一页 
            {
                htmlL = string.IsNullOrEmpty(otherParams) ? "<a href=\"?page=1 \">首页</a><a href=\"?page=" + (curpage - 1).ToString() + "\">上一页</a>" : "<a href=\"?page=1&" + otherParams + " \">首页</a><a href=\"?page=" + (curpage - 1).ToString() + "&" + otherParams + "\">上一页</a>";
                htmlR = string.IsNullOrEmpty(otherParams) ? "<a href=\"?page=" + (curpage + 1).ToString() + "\">下一页</a><a href=\"?page=" + countPage + "\">尾页</a>" : "<a href=\"?page=" + (curpage + 1).ToString() + "&" + otherParams + "\">下一页</a><a href=\"?page=" + countPage + "&" + otherParams + "\">尾页</a>";
                // On the last page, next and last become inert anchors that replace the links
                // built just above.
                if (curpage == countPage)
                {
                    htmlR = "<a>下一页</a><a>尾页</a>";
                }
                // From here curpage holds the number of rows to skip, not the page number: page 3
                // at 10 per page gives 20.
                curpage = (curpage - 1) * pSql[2];  //跳过的记录数
                if (string.IsNullOrEmpty(strWhere))//没有条件
                {
                    // Each branch below yields the same shape of query: take pSql[2] rows whose
                    // key is not among the first curpage keys in the same order. For example, page
                    // 3 of 23 rows returns rows 21 to 23. This depends on keyField identifying
                    // rows uniquely.
                    if (sortField == keyField)//判断分页字段和主键是否相同 一般表都有主键 分页字段一般为时间字段其他顺序字段
                    {
                        if (pSql[1] != 1)//降序 
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + keyField + "  not in(select top " + curpage + " " + keyField + " from " + tableName + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;

                        }
                        else
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + keyField + " not in (select top " + curpage + " " + keyField + " from " + tableName + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;

                        }
                    }
                    else//不相同 
                    {
                        if (pSql[1] != 1)
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                        else
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                    }
                }
                else//添加条件
                {
                    // With a condition, strWhere is applied both to the outer query and to the
                    // skip subquery, so both count positions over the same filtered set. Its
                    // placeholders bind to param.
                    if (sortField == keyField)//比较主键
                    {
                        if (pSql[1] != 1)//降序
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + strWhere + " and " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " where " + strWhere + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                        else
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + strWhere + " and " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " where " + strWhere + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                    }
                    else
                    {
                        //倒序模式
                        if (pSql[1] != 1)
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + strWhere + " and " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " where " + strWhere + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                        else
                        {
                            sql = "select top " + pSql[2] + " " + field + " from " + tableName + " where " + strWhere + " and " + keyField + " not in(select top " + curpage + " " + keyField + " from " + tableName + " where " + strWhere + " order by " + sortField + " " + sord + ") order by " + sortField + " " + sord;
                        }
                    }
                }

            }

            #endregion

            // The pager markup is only filled when the total exceeds one page; otherwise pages
            // gets an empty div, so callers can always insert it.
            if (pSql[3] > pSql[2])//总数和分页数的比较
            {
                pages = "<div class=\"page\">" + htmlL + htmlR + "</div>";
            }
            else
            {
                pages = "<div class=\"page\"></div>";
            }

            // param is passed a third time. This works because each Jsql helper clears its
            // command's parameters after running.
            return Jsql.dataQuery(sql, pSql[0], param);
        }

        /// <summary>
        /// 分页方法重载，输入Sql，cPage当前第几页，pSize每页记录数，输出outcount页码数，返回此页的datatable片段
        /// </summary>
        /// <param name="sql">待筛选的SQL语句</param>
        /// <param name="sqlIndex">配置中connectionStrings的索引</param>
        /// <param name="param">数据参数</param>
        /// <param name="currPage">当前页码</param> 
        /// <param name="pageSize">每张页显示的记录数</param> 
        /// <param name="countPage">输出总的页码数</param> 
        /// <returns>返回分页后的datatable</returns>
        public static DataTable pageBuild(string sql, int sqlIndex, SqlParameter[] param, int currPage, int pageSize, out int countPage)
        {
            //从数据库查询得到原始的datatable数据
            DataTable dt_recordSource = Jsql.dataQuery(sql, sqlIndex, param);
            // All rows of sql are fetched first, and paging happens in memory on this table.
            int iCount = dt_recordSource.Rows.Count;//记录数目

            //计算总的分页页码数
            countPage = iCount / pageSize;
            if (iCount % pageSize > 0)
            { countPage = countPage + 1; }
            // Pages past the end are clamped to the last page. With no rows, countPage is 0 and
            // the empty source table is returned below.
            if (currPage > countPage)
            { currPage = countPage; }
            //如果无记录，无页码，没有必要进行以下的计算，直接返回原始数据
            if (countPage == 0)
            { return dt_recordSource; }
            else
            {
                //建一个新的数据表
                DataTable ndt_part = dt_recordSource.Copy();
                // Copy followed by Clear keeps the column schema but no rows, so new rows fit the
                // source columns.
                ndt_part.Clear();
                //通过周览分页页码获得当前页的起始记录(不包括该记录)
                int iBeginIndex = (currPage - 1) * pageSize;
                //记录当前页的结束记录(包括该记录)
                int iEndIndex = currPage * pageSize;
                //如果是最后一页，就只显示到最后一条记录
                if (iEndIndex > iCount)
                {
                    // Worked example: 23 rows, page size 10, page 3 gives begin 20 and end 30,
                    // clamped here to 23, so indexes 20 to 22 are copied.
                    iEndIndex = iCount;
                }
                //起始下标和结束下标之间的数据为需要的数据为 iIndex = iBeginIndex；iIndex < iEndIndex
                //将查询出来的所有记录的起始下标和结束下标构成的记录
                //剥离出来，另存为一个新datatable返回

                for (int iIndex = iBeginIndex; iIndex < iEndIndex; iIndex++)
                {
                    //建一个新行
                    DataRow newrow = ndt_part.NewRow();
                    DataRow dRow = dt_recordSource.Rows[iIndex];

                    //将dRow行的分离出的数据部分加入ndt_part的iIndex-1行的数据集中
                    foreach (DataColumn dclm in dt_recordSource.Columns)
                    {
                        // Values are copied column by column into a fresh row, because a DataRow
                        // that already belongs to one table cannot be added to another.
                        newrow[dclm.ColumnName] = dRow[dclm.ColumnName];
                    }
                    ndt_part.Rows.Add(newrow);
                }

                return ndt_part;
            }
        }


    }

}
