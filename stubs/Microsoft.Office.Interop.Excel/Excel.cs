// Excel の相互運用アセンブリ Microsoft.Office.Interop.Excel の代役（スタンドイン）です。
// 様式が呼び出すメンバーだけをインターフェイスとして持ちます。Excel そのものは COM で起動されます。
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool DisplayAlerts { get; set; }
        bool Visible { get; set; }
        string Caption { get; }
        Workbooks Workbooks { get; }
    }

    public interface Workbooks
    {
        object this[object Index] { get; }
        Workbook Add(object Template);
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter,
            object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad);
    }

    public interface _Workbook
    {
        Sheets Worksheets { get; }
        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }

    public interface Workbook : _Workbook
    {
    }

    public interface Sheets
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface Worksheet
    {
        string Name { get; }
        Range Cells { get; }
        void Copy(object Before, object After);
        void Delete();
    }

    public interface Range
    {
        object this[object RowIndex, object ColumnIndex] { get; }
        object Value2 { get; set; }
        object HorizontalAlignment { get; set; }
    }

    /// <summary>
    /// Only xlHAlignRight is declared here, with Excel's value -4152, whereas Excel's XlHAlign enum
    /// has further alignments.
    /// </summary>
    public enum XlHAlign
    {
        xlHAlignRight = -4152
    }
}
