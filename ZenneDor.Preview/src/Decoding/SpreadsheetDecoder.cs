/*
 * Draws a grid preview of a workbook's first visible worksheet. DecodeAsync rejects oversized
 * files, opens the package read-only and collects cell text, resolving shared strings, inline
 * strings and booleans. It then paints the sheet name, row numbers, column letters and clipped
 * cell text with SkiaSharp and returns the PNG.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SkiaSharp;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// XLSX/XLSM preview. Берём первый видимый лист, первые 26 строк × 8 колонок.
/// Визуализация — grid, нарисованный Skia, со значениями ячеек.
/// </summary>
public sealed class SpreadsheetDecoder : IFileDecoder
{
    private const int MaxRows = 26;
    private const int MaxCols = 8;
    /// <summary>
    /// Caps how many shared strings are loaded. A cell index past the cap shows as empty.
    /// </summary>
    private const int MaxSharedStrings = 100_000;

    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Spreadsheet;

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            var fi = new FileInfo(path);
            // Защита: ультра-большой XLSX может съесть всю память.
            if (fi.Length > 32L * 1024 * 1024) return null;

            // MaxCharactersInPart limits how many characters a single part may contain.
            using var doc = SpreadsheetDocument.Open(path, false, new OpenSettings
            {
                MaxCharactersInPart = 4_000_000,
            });

            var wbPart = doc.WorkbookPart;
            var sheets = wbPart?.Workbook?.Sheets;
            if (sheets is null) return null;

            // A sheet with no State attribute counts as visible, so the first such sheet in
            // workbook order is chosen.
            var sheet = sheets.Elements<Sheet>().FirstOrDefault(s =>
                s.State?.Value != SheetStateValues.Hidden &&
                s.State?.Value != SheetStateValues.VeryHidden);
            var targetId = sheet?.Id?.Value;
            if (targetId is null) return null;

            if (wbPart!.GetPartById(targetId) is not WorksheetPart wsPart) return null;
            var ws = wsPart.Worksheet;
            if (ws is null) return null;

            // Takes the first 26 row elements as they appear in the file. Rows missing from the
            // XML are not counted, which is why the labels later use the file's RowIndex.
            var rows = ws.GetFirstChild<SheetData>()?.Elements<Row>().Take(MaxRows).ToArray();
            if (rows is null || rows.Length == 0) return null;

            var sst = wbPart.SharedStringTablePart?.SharedStringTable;
            var sharedArr = sst?.Elements<SharedStringItem>().Take(MaxSharedStrings).Select(s => s.InnerText).ToArray() ?? [];

            // Собираем ячейки (колонки 1..MaxCols)
            var cells = new Dictionary<(int Row, int Col), string>();
            int maxCol = 1;
            for (int r = 0; r < rows.Length; r++)
            {
                ct.ThrowIfCancellationRequested();
                // nextCol remembers the previous cell's column, so a reference with no leading
                // capital letters is placed one column to its right.
                int nextCol = 0;
                foreach (var cell in rows[r].Elements<Cell>())
                {
                    var refStr = cell.CellReference?.Value ?? "";
                    int col = 0;
                    // Converts leading letters to a 1-based column; for example, C7 gives 3. For
                    // AB3, A gives 1 and then B gives 1*26+2 = 28, which exceeds MaxCols, so
                    // parsing stops and the cell is skipped.
                    for (int i = 0; i < refStr.Length; i++)
                    {
                        char c = refStr[i];
                        if (c is < 'A' or > 'Z') break;
                        col = col * 26 + (c - 'A' + 1);
                        if (col > MaxCols) break;
                    }
                    if (col == 0) col = nextCol + 1;
                    nextCol = col;
                    if (col > MaxCols) continue;

                    var value = cell.DataType?.Value == CellValues.InlineString
                        ? cell.InlineString?.InnerText ?? ""
                        : cell.CellValue?.Text ?? "";
                    // For shared strings, the cell text is an index into sharedArr. An index out
                    // of range shows as empty.
                    if (cell.DataType?.Value == CellValues.SharedString
                        && int.TryParse(value, out var sharedIdx))
                    {
                        value = sharedIdx >= 0 && sharedIdx < sharedArr.Length ? sharedArr[sharedIdx] : "";
                    }
                    if (cell.DataType?.Value == CellValues.Boolean)
                        value = value == "1" ? "Да" : "Нет";

                    // Truncate на preview уровне — большие тексты в каждой ячейке не нужны.
                    cells[(r, col)] = value.Length > 500 ? value[..500] : value;
                    // maxCol, at least 1, decides how many grid columns are drawn.
                    maxCol = Math.Max(maxCol, col);
                }
            }

            // For example, maxDimension 256 gives a 256×192 canvas, and 20 is raised to 32×24.
            var w = Math.Clamp(maxDimension, 32, 1600);
            var h = Math.Max(24, (w * 3) / 4);

            using var surface = SKSurface.Create(new SKImageInfo(w, h));
            var canvas = surface.Canvas;
            canvas.Clear(new SKColor(0xE6, 0xE3, 0xF1)); // контрастный фон, чтобы границы ячеек были видны

            float marginLeft = w * 0.025f;
            // The 29 bands hold the name line, the letter header and 26 data rows. The top margin,
            // w*0.025 = h/30, fits in the band left over.
            float rowH = h / 29f;
            float headerW = w * 0.045f;
            // Columns share the width left after both margins and the row-number strip, so fewer
            // used columns give wider cells.
            float colW = (w - marginLeft * 2 - headerW) / maxCol;

            using var labelPaint = new SKPaint
            {
                Color = new SKColor(0x2D, 0x2B, 0x63),
                TextSize = rowH * 0.55f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Segoe UI"),
            };
            using var borderPaint = new SKPaint
            {
                Color = new SKColor(0xB4, 0xAD, 0xCA),
                StrokeWidth = Math.Max(0.5f, w / 1200f),
            };
            using var bgPaint = new SKPaint { Color = SKColors.White };

            // Заголовок — имя листа сверху слева.
            canvas.DrawText(sheet!.Name?.Value ?? "Лист", marginLeft, rowH, labelPaint);

            for (int r = -1; r < rows.Length; r++)
            {
                ct.ThrowIfCancellationRequested();
                // y is the top of the band. For example, the header (r = -1) sits at marginLeft +
                // rowH, and data row 0 one band lower.
                float y = marginLeft + (r + 2) * rowH;
                if (r >= 0)
                {
                    canvas.DrawText(rows[r].RowIndex?.Value.ToString() ?? (r + 1).ToString(),
                                    marginLeft, y + rowH * 0.7f, labelPaint);
                }
                for (int c = 1; c <= maxCol; c++)
                {
                    float x = marginLeft + headerW + (c - 1) * colW;
                    // Each cell is filled white, and only its top and left edges are drawn here.
                    canvas.DrawRect(x, y, colW, rowH, bgPaint);
                    canvas.DrawLine(x, y, x + colW, y, borderPaint);
                    canvas.DrawLine(x, y, x, y + rowH, borderPaint);
                    // Save and Restore limit the clip to this cell, so long text is cut 2 pixels
                    // inside its edges.
                    canvas.Save();
                    canvas.ClipRect(new SKRect(x + 2, y, x + colW - 2, y + rowH));
                    var text = r == -1 ? ((char)('A' + c - 1)).ToString()
                                       : cells.GetValueOrDefault((r, c), "").Replace('\n', ' ');
                    canvas.DrawText(text, x + 3, y + rowH * 0.7f, labelPaint);
                    canvas.Restore();
                }
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), w, h);
        }, ct);
}
