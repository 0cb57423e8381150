/*
 * Creates the empty documents of the "Создать" menu: a text file, a ZIP archive, and Word, Excel
 * and PowerPoint files. Nothing existing is overwritten: every file is opened with CreateNew.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenneDor.App;

internal static class NewDocumentFactory
{
    public static void Create(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".txt" or ".zip" or ".docx" or ".xlsx" or ".pptx")) throw new NotSupportedException("Этот тип документа нельзя создать: " + extension);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite);
        switch (extension)
        {
            case ".zip":
                using (new ZipArchive(stream, ZipArchiveMode.Create, true)) { }
                break;
            case ".docx":
                using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                    document.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph()));
                break;
            case ".xlsx":
                using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                {
                    var book = document.AddWorkbookPart();
                    book.Workbook = new S.Workbook();
                    var sheet = book.AddNewPart<WorksheetPart>();
                    sheet.Worksheet = new S.Worksheet(new S.SheetData());
                    book.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Лист1" }));
                }
                break;
            // A text file stays empty. So does a presentation: PowerPoint opens an empty .pptx as a
            // new presentation, as it does for the file Explorer's own "Создать" menu leaves.
        }
    }
}
