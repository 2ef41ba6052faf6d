/*
 * Builds an XLSX workbook from a list of items and checks it by reading it back. Export has
 * WritePackage write the package into a uniquely named temporary file beside the destination, runs
 * Verify on that file, and only then moves it over the destination. WritePackage first builds row
 * lists for each sheet group: "История" for per-item fields, "Текст" for numbered text parts,
 * "Поля" for other long fields, "Изображения" for pictures, and a fixed "Описание". It splits each
 * list across sheets through AddSheets, estimates the unpacked size, and only then writes the zip
 * parts. Verify reopens the zip, checks structure and limits, and rebuilds every item's text from
 * the "Текст" sheets. The picture sheet/row arithmetic must match AddSheets' chunking, and picture
 * numbering must follow item order, because Verify compares media files by that order.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Buffer.Transfer.Probe;

namespace Buffer.Transfer.Packaging;

/// <summary>
/// Stateless; every call builds its own sheet model, so calls share nothing but the namespace
/// constants.
/// </summary>
internal static class XlsxPackageWriter
{
    /// <summary>
    /// Prefix joined with a relationship type name such as "worksheet" or "image" to form the Type
    /// attribute of package relationships.
    /// </summary>
    private const string OfficeRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    /// <summary>
    /// Returns WritePackage's counts, with ByteCount and ElapsedMilliseconds replaced by the final
    /// file size and the time for the whole write-verify-move sequence. The destination is only
    /// replaced after verification passes.
    /// </summary>
    public static XlsxProbeResult Export(
        string path,
        IReadOnlyList<XlsxProbeItem> items,
        XlsxProbeLimits? limits = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The random GUID suffix keeps concurrent exports to one destination apart.
        // FileMode.CreateNew below throws rather than reuse an existing file.
        var temporary = destination + ".probe-" + Guid.NewGuid().ToString("N") + ".tmp";
        XlsxProbeResult result;
        try
        {
            // The stream is disposed before Verify opens the same path, so the zip's central
            // directory is already on disk when it is read back.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            {
                result = WritePackage(output, items, limits, cancellationToken);
            }
            // Any failed check aborts the export with an InvalidDataException listing the failed
            // check codes. The finally block then removes the temporary file, and the destination
            // is left as it was.
            var verification = Verify(temporary, items, limits);
            if (!verification.Success)
                throw new InvalidDataException(string.Join(",", verification.Errors));
            // This is the last cancellation point; after the move the export is committed.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only deletes
            // leftovers from a failure or a cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return result with { ByteCount = new FileInfo(destination).Length, ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds };
    }

    /// <summary>
    /// Writes the zip to output but leaves the stream open. The returned ByteCount is output.Length
    /// when the stream can seek, otherwise 0. Throws ArgumentOutOfRangeException for a bad row
    /// limit, ArgumentException for repeated IDs, InvalidDataException for a PNG whose header
    /// disagrees with its item, and TransferException when the estimated unpacked size exceeds
    /// maximumExpandedBytes (default 134217728 bytes, i.e. 128 MiB).
    /// </summary>
    internal static XlsxProbeResult WritePackage(
        Stream output,
        IReadOnlyList<XlsxProbeItem> items,
        XlsxProbeLimits? limits = null,
        CancellationToken cancellationToken = default,
        IProgress<TransferProgress>? progress = null,
        long maximumExpandedBytes = 134217728L)
    {
        limits ??= new XlsxProbeLimits(32767, 253, 1048576);
        // Each sheet needs row 1 for headers and at least one data row, so MaxRowsPerSheet - 1
        // must be at least 1. That value is the chunk size and divisor used below.
        if (limits.MaxRowsPerSheet is < 2 or > 1048576) throw new ArgumentOutOfRangeException(nameof(limits));
        // IDs must be unique: imageLinks is keyed by ID, and Verify groups text parts by ID, so a
        // duplicate would merge two items.
        if (items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != items.Count) throw new ArgumentException("duplicate_fixture_id", nameof(items));
        var stopwatch = Stopwatch.StartNew();
        var historyRows = new List<string[]>();
        var detailRows = new List<string[]>();
        var imageRows = new List<string[]>();
        var pictures = new List<XlsxProbeItem>();
        var imageLinks = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Returns "" when the item has no metadata or lacks the key, so every detail row keeps
            // the same column count.
            string Meta(string key)
                => item.Metadata is not null && item.Metadata.TryGetValue(key, out var value) ? value : "";

            cancellationToken.ThrowIfCancellationRequested();
            var textParts = SpreadsheetText.Split(item.Text, limits.MaxCellUnits, limits.MaxLineFeeds, cancellationToken);
            // One "Текст" row per part, numbered from 1. Verify rebuilds the text by concatenating
            // these parts in part-number order.
            for (var index = 0; index < textParts.Count; index++) historyRows.Add([item.Id, (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), textParts[index]]);
            // Seventeen values, one per historyColumns header. Column 3 holds the text itself only
            // when it fitted in one part; otherwise it points to the "Текст" sheets. Column 4 is
            // the display text for the hyperlink added later.
            detailRows.Add([item.Id, item.Title,
                textParts.Count == 1 ? item.Text : $"Полный текст: {textParts.Count} частей на листах Текст",
                item.PngBytes is null ? "" : "Открыть изображение",
                Meta("kind"), Meta("source"), Meta("createdAt"), Meta("lastCopiedAt"), Meta("lastUsedAt"),
                Meta("saved"), Meta("pinned"), Meta("copyCount"), Meta("useCount"),
                item.Width > 0 ? item.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                item.Height > 0 ? item.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                item.PngBytes?.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", Meta("files")]);
            if (item.PngBytes is not null)
            {
                ValidatePng(item);
                var index = pictures.Count;
                // Each picture sheet holds MaxRowsPerSheet - 1 pictures starting at row 2, the
                // same chunking AddSheets uses. With MaxRowsPerSheet = 3, index 0 maps to sheet 1
                // row 2, index 1 to sheet 1 row 3, and index 2 to "Изображения_2" row 2.
                var pictureSheet = index / (limits.MaxRowsPerSheet - 1) + 1;
                var pictureRow = index % (limits.MaxRowsPerSheet - 1) + 2;
                imageLinks[item.Id] = "'" + SheetName("Изображения", pictureSheet) + "'!A" + pictureRow.ToString();
                imageRows.Add([item.Id, item.Title, item.Width + " × " + item.Height + " px; " + item.PngBytes.Length + " bytes"]);
                pictures.Add(item);
            }
        }
        // Column 0 (the ID) is never split, so every "Поля" row can name its item. An over-long
        // field is rewritten in place inside the same array, so the "История" sheets built next
        // show the pointer text instead of the long value.
        var sheets = new List<Sheet>();
        var historyColumns = new[] { "ID карточки", "Подпись", "Текст / расположение полного текста", "Изображение", "Тип", "Источник", "Создано UTC", "Последнее копирование UTC", "Последнее использование UTC", "Сохранено", "Закреплено", "Внешних копирований", "Использований", "Ширина PNG", "Высота PNG", "Исходный PNG, байт", "Внешние файлы" };
        var detailData = new List<string[]>();
        foreach (var row in detailRows)
        {
            for (var column = 1; column < row.Length; column++)
            {
                var parts = SpreadsheetText.Split(row[column], limits.MaxCellUnits, limits.MaxLineFeeds, cancellationToken);
                if (parts.Count > 1)
                {
                    for (var part = 0; part < parts.Count; part++) detailData.Add([row[0], historyColumns[column], (part + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), parts[part]]);
                    row[column] = $"Полное поле: {parts.Count} частей на листах Поля";
                }
            }
        }
        // Only "История" sheets exist in the list at this point, so this loop attaches links to
        // them alone. Adding other sheets first would put links on any sheet whose first column
        // holds an ID. Link keys are sheet row numbers: data index + 2, because of the header row.
        AddSheets(sheets, "История", historyColumns, detailRows, limits);
        foreach (var sheet in sheets)
            for (var index = 0; index < sheet.Rows.Count; index++)
                if (imageLinks.TryGetValue(sheet.Rows[index][0], out var link))
                    sheet.Links[index + 2] = link;
        AddSheets(sheets, "Текст", ["ID карточки", "Часть", "Полный исходный текст — последовательные части"], historyRows, limits);
        if (detailData.Count > 0) AddSheets(sheets, "Поля", ["ID карточки", "Поле", "Часть", "Полное поле — последовательные части"], detailData, limits);
        // Picture sheets are appended as one block starting at this index, so picture index /
        // (MaxRowsPerSheet - 1) selects the same sheet that AddSheets created for that picture's
        // row. Picture numbers 1..n name the media files and stay unique across sheets.
        var imageSheetStart = sheets.Count;
        if (imageRows.Count > 0) AddSheets(sheets, "Изображения", ["ID карточки", "Подпись", "Исходный размер / превью"], imageRows, limits);
        for (var index = 0; index < pictures.Count; index++)
            sheets[imageSheetStart + index / (limits.MaxRowsPerSheet - 1)].Pictures.Add(new(index + 1,
                index % (limits.MaxRowsPerSheet - 1) + 2, pictures[index]));
        AddSheets(sheets, "Описание", ["Параметр", "Описание"],
        [
            ["Назначение", "XLSX предназначен для просмотра и передачи истории. Для восстановления используйте родной файл .cliphist."],
            ["Текст", "Все значения — inlineStr, не формулы. Текст восстанавливается конкатенацией частей C по ID и номеру части из листов Текст, Текст_2 и далее."],
            ["Кодирование", "SpreadsheetML ST_Xstring: запрещённые XML-символы представлены _xHHHH_. Буквальный токен _xHHHH_ экранирует подчёркивание как _x005F_. Декодировать ровно один раз. CR сохраняется XML-ссылкой &#xD;."],
            ["Изображения", "PNG вложены в XLSX. Рисунки находятся на отдельных листах Изображения с ID; листы рисунков не имеют сортируемой таблицы. Превью может быть уменьшено с сохранением пропорций."],
            ["Ограничения", "Ячейка: не более 32767 UTF-16 единиц и 253 LF; фактический текст делится до этих границ. Лист: не более 1048576 строк. Unicode-пары не разделяются."],
            ["Безопасность", "Нет макросов, формул из содержимого буфера, внешних ссылок и подключений. Экспорт не шифруется."]
        ], limits);
        // Rough upper estimate of the unpacked package: 8192 bytes of fixed parts, 8192 per sheet,
        // 256 per cell plus its encoded UTF-8 size, and each PNG plus 2048. Checking before the
        // archive is opened means an oversized export fails before anything is written. checked
        // turns an overflow into OverflowException instead of a wrapped small total.
        long expandedBytes = 8192L;
        foreach (var sheet in sheets)
        {
            expandedBytes = checked(expandedBytes + 8192L);
            foreach (var value in new[] { sheet.Headers }.Concat(sheet.Rows))
                for (var index = 0; index < value.Length; index++)
                {
                    expandedBytes = checked(expandedBytes + 256 + SpreadsheetText.EncodedXmlUtf8Bytes(value[index], cancellationToken));
                    if (expandedBytes > maximumExpandedBytes) throw new TransferException("archive.limit_exceeded");
                }
            foreach (var picture in sheet.Pictures) expandedBytes = checked(expandedBytes + picture.Item.PngBytes!.Length + 2048);
            if (expandedBytes > maximumExpandedBytes) throw new TransferException("archive.limit_exceeded");
        }
        // leaveOpen keeps the caller's stream alive. The archive writes its central directory when
        // disposed, so output.Length is read only after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteXml(archive, "[Content_Types].xml", ContentTypes(sheets));
            WriteXml(archive, "_rels/.rels", Relationships([("rId1", OfficeRelationship + "officeDocument", "xl/workbook.xml")]));
            // Sheet order here sets the tab order, and sheet index + 1 gives both sheetId and the
            // rId that the workbook relationships below map to worksheets/sheet{n}.xml.
            WriteXml(archive, "xl/workbook.xml", new XDocument(new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R), new XElement(S + "bookViews", new XElement(S + "workbookView", new XAttribute("activeTab", 0))), new XElement(S + "sheets", sheets.Select((sheet, index) => new XElement(S + "sheet", new XAttribute("name", sheet.Name), new XAttribute("sheetId", index + 1), new XAttribute(R + "id", "rId" + (index + 1))))))));
            WriteXml(archive, "xl/_rels/workbook.xml.rels", Relationships(sheets.Select((_, index) => ("rId" + (index + 1), OfficeRelationship + "worksheet", "worksheets/sheet" + (index + 1) + ".xml")).Append(("rIdStyles", OfficeRelationship + "styles", "styles.xml")).ToArray()));
            WriteXml(archive, "xl/styles.xml", Styles());
            for (var sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sheet = sheets[sheetIndex];
                var sheetNumber = sheetIndex + 1;
                WriteXml(archive, $"xl/worksheets/sheet{sheetNumber}.xml", Worksheet(sheet, cancellationToken));
                progress?.Report(new TransferProgress("write", sheetIndex + 1, sheets.Count));
                // Drawing parts reuse the sheet number, so sheetN.xml always pairs with
                // drawingN.xml.
                if (sheet.Pictures.Count == 0) continue;
                WriteXml(archive, $"xl/worksheets/_rels/sheet{sheetNumber}.xml.rels", Relationships([("rIdDrawing", OfficeRelationship + "drawing", $"../drawings/drawing{sheetNumber}.xml")]));
                WriteXml(archive, $"xl/drawings/drawing{sheetNumber}.xml", Drawing(sheet));
                WriteXml(archive, $"xl/drawings/_rels/drawing{sheetNumber}.xml.rels", Relationships(sheet.Pictures.Select(picture => ("rIdImage" + picture.Number, OfficeRelationship + "image", "../media/image" + picture.Number + ".png")).ToArray()));
                foreach (var picture in sheet.Pictures)
                {
                    // PNG data is stored uncompressed, since PNG is already deflate-compressed.
                    using var stream = archive.CreateEntry($"xl/media/image{picture.Number}.png", CompressionLevel.NoCompression).Open();
                    stream.Write(picture.Item.PngBytes!);
                }
            }
        }
        stopwatch.Stop();
        // The row count covers the split text and field parts, not the "История" or picture rows.
        return new(items.Count, pictures.Count, historyRows.Count + detailData.Count, sheets.Count, output.CanSeek ? output.Length : 0, stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Splits rows into chunks of MaxRowsPerSheet - 1 and names them prefix, prefix_2, and so on.
    /// An empty list still yields one sheet holding only headers, so "История" and "Текст" always
    /// exist.
    /// </summary>
    private static void AddSheets(List<Sheet> sheets, string name, string[] headers, List<string[]> rows, XlsxProbeLimits limits)
    {
        var chunks = rows.Count == 0 ? new[] { Array.Empty<string[]>() } : rows.Chunk(limits.MaxRowsPerSheet - 1);
        var number = 0;
        foreach (var chunk in chunks)
            sheets.Add(new(SheetName(name, ++number), headers, chunk.ToList(), [], new()));
    }

    private static string SheetName(string prefix, int number) => number == 1 ? prefix : prefix + "_" + number;

    /// <summary>
    /// Style index 2 (bold, wrapped) is for headers and 1 (wrapped) for body cells, matching the
    /// cellXfs order in Styles. Every value is an inline string, so no cell content is read as a
    /// formula or number.
    /// </summary>
    private static XElement Cell(string reference, string value, bool header = false) => new(S + "c",
        new XAttribute("r", reference), new XAttribute("s", header ? 2 : 1), new XAttribute("t", "inlineStr"),
        new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), SpreadsheetText.Encode(value))));

    /// <summary>
    /// Concatenates every t descendant, including rich-text runs, then decodes once, reversing the
    /// encoding done in Cell.
    /// </summary>
    private static string CellValue(XElement cell)
        => SpreadsheetText.Decode(string.Concat(cell.Descendants(S + "t").Select(text => text.Value)));

    private static XDocument Worksheet(Sheet sheet, CancellationToken token)
    {
        var data = new XElement(S + "sheetData");
        // Column letters come from 'A' + column, which only works for at most 26 columns; the
        // widest sheet here has 17.
        var allRows = new[] { sheet.Headers }.Concat(sheet.Rows).ToArray();
        for (var row = 0; row < allRows.Length; row++)
        {
            token.ThrowIfCancellationRequested();
            data.Add(new XElement(S + "row", new XAttribute("r", row + 1), new XAttribute("ht", row == 0 ? 24 : (sheet.Pictures.Count > 0 ? 130 : 55)), new XAttribute("customHeight", 1), allRows[row].Select((value, column) => Cell((char)('A' + column) + (row + 1).ToString(), value, row == 0))));
        }
        // The frozen pane keeps the header row visible. Columns 1 to 3 get widths 30, 25 and 85,
        // and the rest get 24.
        var worksheet = new XElement(S + "worksheet",
            new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheetViews", new XElement(S + "sheetView", new XAttribute("workbookViewId", 0), new XElement(S + "pane", new XAttribute("ySplit", 1), new XAttribute("topLeftCell", "A2"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")))),
            new XElement(S + "sheetFormatPr", new XAttribute("defaultRowHeight", 15)),
            new XElement(S + "cols", Enumerable.Range(1, sheet.Headers.Length).Select(column => new XElement(S + "col", new XAttribute("min", column), new XAttribute("max", column), new XAttribute("width", column == 1 ? 30 : column == 2 ? 25 : column == 3 ? 85 : 24), new XAttribute("customWidth", 1)))),
            data);
        // Picture and description sheets get no autoFilter. Verify's image_sheets_not_filtered
        // check expects this for picture sheets.
        if (!sheet.Name.StartsWith("Изображения", StringComparison.Ordinal) && !sheet.Name.StartsWith("Описание", StringComparison.Ordinal))
            worksheet.Add(new XElement(S + "autoFilter", new XAttribute("ref", "A1:" + (char)('A' + sheet.Headers.Length - 1) + allRows.Length)));
        // location makes each hyperlink an in-workbook jump to 'Изображения…'!A{row}, so no
        // relationship part or external target is needed.
        if (sheet.Links.Count > 0) worksheet.Add(new XElement(S + "hyperlinks", sheet.Links.Select(link => new XElement(S + "hyperlink", new XAttribute("ref", "D" + link.Key), new XAttribute("location", link.Value), new XAttribute("display", "Открыть изображение")))));
        if (sheet.Pictures.Count > 0) worksheet.Add(new XElement(S + "drawing", new XAttribute(R + "id", "rIdDrawing")));
        return new XDocument(worksheet);
    }

    /// <summary>
    /// Anchors each picture at column C of its row, offset 47625 EMU (5 px at 9525 EMU per pixel).
    /// The size is scaled to fit a 200×120 px box with the aspect ratio kept. For 400×100: scale =
    /// min(0.5, 1.2) = 0.5, giving 200×50 px, so cx = 1905000 and cy = 476250. Smaller images are
    /// enlarged the same way. ValidatePng ensures width and height are positive, so the divisions
    /// are defined.
    /// </summary>
    private static XDocument Drawing(Sheet sheet) => new(new XElement(D + "wsDr", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R), sheet.Pictures.Select(picture =>
    {
        var scale = Math.Min(200.0 / picture.Item.Width, 120.0 / picture.Item.Height);
        var cx = (long)Math.Round(picture.Item.Width * scale * 9525);
        var cy = (long)Math.Round(picture.Item.Height * scale * 9525);
        return new XElement(D + "oneCellAnchor",
            new XElement(D + "from", new XElement(D + "col", 2), new XElement(D + "colOff", 47625),
                new XElement(D + "row", picture.Row - 1), new XElement(D + "rowOff", 47625)),
            new XElement(D + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy)),
            new XElement(D + "pic",
                new XElement(D + "nvPicPr", new XElement(D + "cNvPr", new XAttribute("id", picture.Number), new XAttribute("name", "Picture " + picture.Number), new XAttribute("descr", "Card " + picture.Item.Id)),
                    new XElement(D + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1)))),
                new XElement(D + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", "rIdImage" + picture.Number)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                new XElement(D + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))), new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst")))),
            new XElement(D + "clientData"));
    })));

    private static XDocument Relationships(IEnumerable<(string Id, string Type, string Target)> relations) => new(new XElement(P + "Relationships", relations.Select(relation => new XElement(P + "Relationship", new XAttribute("Id", relation.Id), new XAttribute("Type", relation.Type), new XAttribute("Target", relation.Target)))));

    /// <summary>
    /// Resolves a relationship target against its source part.
    /// "xl/drawings/_rels/drawing3.xml.rels" becomes "xl/drawings/drawing3.xml" (drop "/_rels/",
    /// then the last five characters ".rels"), and "../media/image1.png" resolves to
    /// "xl/media/image1.png". The root "_rels/.rels" resolves against the package root. Only the
    /// URI path is used, and it is unescaped to match zip entry names.
    /// </summary>
    private static string RelationshipTarget(string relationshipPath, string target)
    {
        var sourcePart = relationshipPath == "_rels/.rels" ? "" : relationshipPath.Replace("/_rels/", "/", StringComparison.Ordinal)[..^5];
        var relative = new Uri(new Uri("https://package.invalid/" + sourcePart), target);
        return Uri.UnescapeDataString(relative.AbsolutePath.TrimStart('/'));
    }

    /// <summary>
    /// Defaults cover rels, xml and png. Overrides give the workbook, styles, each worksheet and
    /// each drawing its specific type, using the same numbering as the entry names.
    /// </summary>
    private static XDocument ContentTypes(List<Sheet> sheets) => new(new XElement(T + "Types",
        new XElement(T + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
        new XElement(T + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
        new XElement(T + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")),
        new XElement(T + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
        new XElement(T + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
        sheets.Select((_, index) => new XElement(T + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{index + 1}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))),
        sheets.Select((sheet, index) => (sheet, index)).Where(pair => pair.sheet.Pictures.Count > 0).Select(pair => new XElement(T + "Override", new XAttribute("PartName", $"/xl/drawings/drawing{pair.index + 1}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawing+xml")))));

    /// <summary>
    /// cellXfs index 0 is plain, 1 is wrapped and top-aligned, and 2 is the same with the bold font
    /// 1. Cell refers to these indexes by number.
    /// </summary>
    private static XDocument Styles() => new(new XElement(S + "styleSheet",
        new XElement(S + "fonts", new XAttribute("count", 2), new XElement(S + "font", new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri"))), new XElement(S + "font", new XElement(S + "b"), new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri")))),
        new XElement(S + "fills", new XAttribute("count", 2), new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "none"))), new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "gray125")))),
        new XElement(S + "borders", new XAttribute("count", 1), new XElement(S + "border", new XElement(S + "left"), new XElement(S + "right"), new XElement(S + "top"), new XElement(S + "bottom"), new XElement(S + "diagonal"))),
        new XElement(S + "cellStyleXfs", new XAttribute("count", 1), Xf(0)),
        new XElement(S + "cellXfs", new XAttribute("count", 3), Xf(0), Xf(0, true), Xf(1, true)),
        new XElement(S + "cellStyles", new XAttribute("count", 1), new XElement(S + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))));

    /// <summary>
    /// When wrap is false, the null attribute and element are skipped by the XElement constructor.
    /// </summary>
    private static XElement Xf(int font, bool wrap = false) => new(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", font), new XAttribute("fillId", 0), new XAttribute("borderId", 0), wrap ? new XAttribute("applyAlignment", 1) : null, wrap ? new XElement(S + "alignment", new XAttribute("vertical", "top"), new XAttribute("wrapText", 1)) : null);

    private static void WriteXml(ZipArchive zip, string name, XDocument document)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.SmallestSize).Open();
        // Entitize writes CR as &#xD;, so it survives XML line-ending normalisation on read. The
        // description sheet promises this. CheckCharacters makes the save throw on any character
        // that is not allowed in XML, so Encode must already have escaped such characters.
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = true });
        document.Save(writer);
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so entries cannot pull in external content. The
    /// character cap equals the entry's declared uncompressed length; Math.Max keeps it at least 1,
    /// because 0 would mean no limit.
    /// </summary>
    private static XDocument ReadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = Math.Max(1, entry.Length) });
        // Whitespace is preserved so that xml:space="preserve" cell text reads back exactly.
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Number is the 1-based picture index across the whole workbook; Row is the 1-based row on its
    /// own sheet.
    /// </summary>
    private sealed record Picture(int Number, int Row, XlsxProbeItem Item);
    /// <summary>
    /// Links maps a 1-based sheet row to the internal location its column-D hyperlink jumps to.
    /// </summary>
    private sealed record Sheet(string Name, string[] Headers, List<string[]> Rows, List<Picture> Pictures, Dictionary<int, string> Links);

    /// <summary>
    /// Returns every check code with its result, and lists failed codes in Errors. A listed
    /// exception type stops the run and adds "invalid_package_" plus the type name; checks not
    /// reached by then are absent from the dictionary.
    /// </summary>
    public static XlsxProbeVerification Verify(
        string path,
        IReadOnlyList<XlsxProbeItem> expected,
        XlsxProbeLimits? limits = null,
        long maximumExpandedBytes = 134217728L)
    {
        limits ??= new XlsxProbeLimits(32767, 253, 1048576);
        var checks = new Dictionary<string, bool>(StringComparer.Ordinal);
        var errors = new List<string>();
        void Check(string code, bool success) { checks[code] = success; if (!success) errors.Add(code); }
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Entry.Length is the uncompressed size declared in the zip. It is checked per entry
            // and in total before any entry is parsed.
            if (zip.Entries.Any(entry => entry.Length > maximumExpandedBytes) ||
                zip.Entries.Sum(entry => entry.Length) > maximumExpandedBytes)
                throw new InvalidDataException("package.expanded_limit");
            var names = zip.Entries.Select(entry => entry.FullName).ToHashSet(StringComparer.Ordinal);
            Check("required_parts", new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/styles.xml" }.All(names.Contains));
            var xml = zip.Entries.Where(entry => entry.FullName.EndsWith(".xml", StringComparison.Ordinal) || entry.FullName.EndsWith(".rels", StringComparison.Ordinal)).ToDictionary(entry => entry.FullName, ReadXml, StringComparer.Ordinal);
            // Reaching this line means every .xml and .rels entry parsed, because ReadXml throws
            // XmlException otherwise.
            Check("all_xml_well_formed", true);
            Check("no_formulas", xml.Values.All(document => !document.Descendants(S + "f").Any()));
            Check("all_cells_inline_strings", xml.Values.SelectMany(document => document.Descendants(S + "c")).All(cell => (string?)cell.Attribute("t") == "inlineStr"));
            Check("no_external_relationships", xml.Values.SelectMany(document => document.Descendants(P + "Relationship")).All(relation => (string?)relation.Attribute("TargetMode") != "External"));
            Check("no_macros_or_connections", !names.Any(name => name.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) || name.Contains("externalLink", StringComparison.OrdinalIgnoreCase) || name.EndsWith("connections.xml", StringComparison.OrdinalIgnoreCase)));
            Check("internal_relationship_targets_exist", xml.Where(pair => pair.Key.EndsWith(".rels", StringComparison.Ordinal)).All(pair => pair.Value.Descendants(P + "Relationship").All(relation =>
            {
                var target = RelationshipTarget(pair.Key, (string)relation.Attribute("Target")!);
                return names.Contains(target);
            })));
            // Targets are relative to xl/, as WritePackage writes them, so the "xl/" prefix turns
            // them into entry names.
            var sheetRelations = xml["xl/_rels/workbook.xml.rels"].Root!.Elements(P + "Relationship").ToDictionary(relation => (string)relation.Attribute("Id")!, relation => "xl/" + (string?)relation.Attribute("Target"), StringComparer.Ordinal);
            var parts = new Dictionary<string, SortedDictionary<int, string>>(StringComparer.Ordinal);
            var rowLimit = true; var cellLimit = true; var lineLimit = true;
            foreach (var sheet in xml["xl/workbook.xml"].Descendants(S + "sheet"))
            {
                var sheetName = (string)sheet.Attribute("name")!;
                var document = xml[sheetRelations[(string)sheet.Attribute(R + "id")!]];
                var rows = document.Descendants(S + "row").ToArray();
                rowLimit &= rows.Length <= limits.MaxRowsPerSheet;
                // Limits are measured on decoded values, so escape sequences do not count against
                // the character limit.
                foreach (var cell in document.Descendants(S + "c")) { var value = CellValue(cell); cellLimit &= value.Length <= limits.MaxCellUnits; lineLimit &= value.Count(character => character == '\n') <= limits.MaxLineFeeds; }
                if (sheetName.StartsWith("Текст", StringComparison.Ordinal))
                    foreach (var row in rows.Skip(1))
                    {
                        var cells = row.Elements(S + "c").ToArray();
                        var id = CellValue(cells[0]);
                        // A non-numeric part number throws FormatException, and a repeated ID/part
                        // pair makes Add throw ArgumentException. Both end the run as an invalid
                        // package.
                        var part = int.Parse(CellValue(cells[1]), System.Globalization.CultureInfo.InvariantCulture);
                        if (!parts.TryGetValue(id, out var fragments)) parts[id] = fragments = new SortedDictionary<int, string>();
                        fragments.Add(part, CellValue(cells[2]));
                    }
            }
            Check("sheet_row_limits", rowLimit); Check("cell_character_limits", cellLimit); Check("cell_linefeed_limits", lineLimit);
            // Requires exactly one ID group per expected item, part numbers running 1..n with no
            // gaps, and the concatenated parts equal to the original text.
            Check("lossless_text_reconstruction", parts.Count == expected.Count && expected.All(item => parts.TryGetValue(item.Id, out var actualParts) && actualParts.Keys.SequenceEqual(Enumerable.Range(1, actualParts.Count)) && string.Concat(actualParts.Values) == item.Text));
            var expectedImages = expected.Where(item => item.PngBytes is not null).ToArray();
            Check("image_count", names.Count(name => name.StartsWith("xl/media/", StringComparison.Ordinal)) == expectedImages.Length);
            // Media files are numbered in item order, because WritePackage numbers pictures while
            // iterating items. The n-th expected image is therefore compared byte for byte with
            // image{n}.png.
            Check("embedded_images_match", expectedImages.Select((item, index) => (item, index)).All(pair =>
            {
                var entry = zip.GetEntry("xl/media/image" + (pair.index + 1) + ".png");
                if (entry is null) return false;
                using var stream = entry.Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray().SequenceEqual(pair.item.PngBytes!);
            }));
            Check("one_anchor_per_image", xml.Values.Sum(document => document.Descendants(D + "oneCellAnchor").Count()) == expectedImages.Length);
            Check("image_sheets_not_filtered", xml["xl/workbook.xml"].Descendants(S + "sheet").Where(sheet => ((string)sheet.Attribute("name")!).StartsWith("Изображения", StringComparison.Ordinal)).All(sheet => !xml[sheetRelations[(string)sheet.Attribute(R + "id")!]].Descendants(S + "autoFilter").Any()));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException or KeyNotFoundException or FormatException or ArgumentException) { errors.Add("invalid_package_" + exception.GetType().Name); }
        return new(errors.Count == 0, checks, errors);
    }

    /// <summary>
    /// Checks that the length is at least 24, that the first eight bytes are the PNG signature, and
    /// that the big-endian IHDR width and height at offsets 16 and 20 equal the item's positive
    /// Width and Height. Drawing and the size text rely on these values.
    /// </summary>
    private static void ValidatePng(XlsxProbeItem item)
    {
        var bytes = item.PngBytes!;
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10]) ||
            item.Width <= 0 || item.Height <= 0 ||
            BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)) != item.Width ||
            BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)) != item.Height)
            throw new InvalidDataException("invalid_synthetic_png");
    }

    /// <summary>
    /// SpreadsheetML main namespace, used for workbook, worksheet, style and cell elements.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Office relationships namespace, used for r:id and r:embed attributes.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Package relationships namespace, used for the .rels parts.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Content-types namespace, used for [Content_Types].xml.
    /// </summary>
    private static readonly XNamespace T = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Spreadsheet drawing namespace, used for anchors in drawing parts.
    /// </summary>
    private static readonly XNamespace D = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    /// <summary>
    /// DrawingML main namespace, used for blip, picLocks and geometry elements.
    /// </summary>
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
}
