/*
 * Lays out the financial report of a snapshot as an A4 PDF through QuestPDF and writes it to disk.
 * Build prepares the folder, fonts and licence, then stacks a header, two shaded figure bands and
 * a run of titled tables into one page column. Stats, Breakdown, Table and Section are layout
 * helpers that share the same isArabic flag. Mirror reverses widths, headers and cells so Arabic
 * tables read from the right. Text, dates, money and culture checks reuse TextLine, FormatDate,
 * Money and IsArabic from the student document renderer; Label, OrFallback and the font setup come
 * through the other static import.
 */
using System.Globalization;
using PribeVo.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static PribeVo.App.Services.Pdf.QuestPaymentReceiptRenderer;
using static PribeVo.App.Services.Pdf.QuestStudentDocumentRenderer;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Renders the financial report of a <see cref="FinancialReportSnapshot"/> to an A4 PDF file, with
/// labels and text direction chosen by culture. Every figure is printed as the snapshot holds it.
/// </summary>
public static class QuestFinancialReportRenderer
{
    /// <summary>
    /// fr-FR fixes how counts and dates are formatted, whatever language the report is in.
    /// </summary>
    private static readonly CultureInfo FrCulture = new("fr-FR");

    /// <summary>
    /// Returns the written file's path. The file name holds only the period, so a second export of
    /// the same period writes to the same path.
    /// </summary>
    public static string Build(FinancialReportSnapshot snapshot, SchoolInfo school, string outputDirectory, string culture)
    {
        // Creating the folder first lets GeneratePdf write into a directory that does not exist
        // yet; CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(outputDirectory);
        RegisterFonts();
        // QuestPDF refuses to generate documents until a license type is set.
        QuestPDF.Settings.License = LicenseType.Community;
        // The flag is worked out once and passed to every helper, so labels, alignment and column
        // order all switch together.
        var isArabic = IsArabic(culture);
        var path = Path.Combine(outputDirectory, $"rapport-financier-{snapshot.PeriodStart:yyyy-MM-dd}-{snapshot.PeriodEnd:yyyy-MM-dd}.pdf");

        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                // Margins are 36 points, narrower than the 42 used for the candidate documents,
                // which leaves more width for the five-column tables.
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontFamily("Cairo").FontSize(9).FontColor(Colors.Grey.Darken4));
                page.Content().Column(column =>
                {
                    column.Spacing(12);
                    column.Item().Element(c => Header(c, school, snapshot, isArabic));
                    // Amounts go through Money: whole dinars with fr-FR grouping, so 125000.6
                    // prints as "125 001 DA".
                    column.Item().Element(c => Stats(c, isArabic,
                        (Label("Revenu total", "مجموع المداخيل", isArabic), Money(snapshot.TotalRevenue)),
                        (Label("Revenu du mois", "مداخيل الشهر", isArabic), Money(snapshot.CurrentMonthRevenue)),
                        (Label("Dépenses du mois", "مصاريف الشهر", isArabic), Money(snapshot.CurrentMonthExpenses)),
                        (Label("Net du mois", "صافي الشهر", isArabic), Money(snapshot.CurrentMonthNet)),
                        (Label("Soldes en attente", "المبالغ المتبقية", isArabic), Money(snapshot.PendingBalances))));
                    // Counts use int formatting with fr-FR and no grouping. The first band holds
                    // five figures and this one four; each band splits its width equally between
                    // them.
                    column.Item().Element(c => Stats(c, isArabic,
                        (Label("Candidats", "المترشحون", isArabic), snapshot.TotalCandidates.ToString(FrCulture)),
                        (Label("Candidats actifs", "المترشحون النشطون", isArabic), snapshot.ActiveCandidates.ToString(FrCulture)),
                        (Label("Leçons à venir", "الحصص القادمة", isArabic), snapshot.UpcomingLessons.ToString(FrCulture)),
                        (Label("Examens à venir", "الامتحانات القادمة", isArabic), snapshot.UpcomingExams.ToString(FrCulture))));

                    // The heading and the table after it are separate column items in the page
                    // column.
                    Section(column, Label("Indicateurs", "المؤشرات", isArabic), isArabic);
                    // The width, header and row arrays must have the same length, three here.
                    // Table mirrors each of them separately, so a shorter or longer row would
                    // shift every later cell into the wrong column.
                    Table(column, isArabic, [2, 1.2f, 2.2f],
                        [Label("Indicateur", "المؤشر", isArabic), Label("Valeur", "القيمة", isArabic), Label("Détail", "التفاصيل", isArabic)],
                        snapshot.Metrics.Select(m => new[] { m.Title, m.Value, m.Detail }));

                    // Each breakdown list gets its own heading and either a four-column table or
                    // the no-data line when the list is empty.
                    Breakdown(column, Label("Répartition par permis", "التوزيع حسب الرخصة", isArabic), snapshot.PermitBreakdown, isArabic);
                    Breakdown(column, Label("Dépenses par catégorie", "المصاريف حسب الفئة", isArabic), snapshot.ExpenseBreakdown, isArabic);
                    Breakdown(column, Label("Statut des paiements", "حالة المدفوعات", isArabic), snapshot.PaymentStatusBreakdown, isArabic);

                    // The ageing buckets carry a count as subtitle and an amount as value, and no share.
                    Section(column, Label("Ancienneté des impayés", "أقدمية المبالغ غير المدفوعة", isArabic), isArabic);
                    // Columns here are title, then subtitle as the count, then value as the
                    // amount, matching the header order.
                    Table(column, isArabic, [2, 1, 1.4f],
                        [Label("Tranche", "الفترة", isArabic), Label("Candidats", "المترشحون", isArabic), Label("Montant", "المبلغ", isArabic)],
                        snapshot.PaymentAgingBuckets.Select(b => new[] { b.Title, b.Subtitle, b.Value }));

                    Section(column, Label("Candidats en retard de paiement", "المترشحون المتأخرون في الدفع", isArabic), isArabic);
                    // Name and registration number share one cell, on two lines through the
                    // newline; the other four cells print the snapshot strings unchanged.
                    Table(column, isArabic, [2, 1.2f, 1.1f, 0.8f, 1.1f],
                        [Label("Candidat", "المترشح", isArabic), Label("Téléphone", "الهاتف", isArabic), Label("Tranche", "الفترة", isArabic), Label("Jours", "الأيام", isArabic), Label("Reste", "المتبقي", isArabic)],
                        snapshot.PaymentAgingCandidates.Select(c => new[] { c.FullName + "\n" + c.RegistrationNumber, c.Phone, c.Bucket, c.DaysPending, c.RemainingAmount }));

                    Section(column, Label("À venir", "المواعيد القادمة", isArabic), isArabic);
                    // Dates use dd/MM/yyyy HH:mm with fr-FR, so they stay day-first and in 24-hour
                    // time in both languages.
                    Table(column, isArabic, [1.1f, 0.9f, 1.6f, 2],
                        [Label("Date", "التاريخ", isArabic), Label("Type", "النوع", isArabic), Label("Intitulé", "العنوان", isArabic), Label("Détail", "التفاصيل", isArabic)],
                        snapshot.UpcomingItems.Select(u => new[] { u.Date.ToString("dd/MM/yyyy HH:mm", FrCulture), u.Kind, u.Title, u.Subtitle }));
                });
                // The footer time is taken at export from AlgeriaBusinessTime, not from
                // snapshot.GeneratedAt shown in the header, so the two can differ.
                page.Footer().AlignCenter().Text($"{school.Name} - {AlgeriaBusinessTime.LocalNow:dd/MM/yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(path);

        // The path is returned only after GeneratePdf has finished writing the file.
        return path;
    }

    /// <summary>
    /// On the left sits the optional logo and the school block; on the right is a fixed 220-point
    /// column with the title, period label, date range and generation time. This row is not
    /// mirrored, so the logo stays on the left in Arabic too.
    /// </summary>
    private static void Header(IContainer container, SchoolInfo school, FinancialReportSnapshot snapshot, bool isArabic)
    {
        container.Row(row =>
        {
            // A blank or missing logo path drops both the logo and its 14-point gap instead of
            // failing the export.
            if (!string.IsNullOrWhiteSpace(school.LogoPath) && File.Exists(school.LogoPath))
            {
                row.ConstantItem(58).Height(52).Image(school.LogoPath).FitArea();
                row.ConstantItem(14);
            }
            row.RelativeItem().Column(left =>
            {
                left.Spacing(2);
                // In Arabic, OrFallback is given the Arabic name first and the French name second.
                TextLine(left.Item(), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name, isArabic, 16, Colors.Blue.Darken4, bold: true);
                TextLine(left.Item(), isArabic ? OrFallback(school.SubTitleAr, school.SubTitle) : school.SubTitle, isArabic, 8, Colors.Grey.Darken1);
                // The phone line is passed isArabic false, so it keeps left-to-right layout and
                // default alignment even in an Arabic report.
                TextLine(left.Item(), "Tel: " + school.Phone, false, 8, Colors.Grey.Darken2);
            });
            row.ConstantItem(220).Column(right =>
            {
                right.Spacing(3);
                TextLine(right.Item(), Label("BILAN FINANCIER", "التقرير المالي", isArabic), isArabic, 18, Colors.Blue.Darken4, bold: true, alignRight: true);
                TextLine(right.Item(), snapshot.PeriodLabel, isArabic, 10, Colors.Grey.Darken2, alignRight: true);
                // Both bounds use FormatDate, so the range reads dd/MM/yyyy - dd/MM/yyyy.
                TextLine(right.Item(), $"{FormatDate(snapshot.PeriodStart)} - {FormatDate(snapshot.PeriodEnd)}", isArabic, 9, Colors.Grey.Darken2, alignRight: true);
                // U+202A and U+202C keep the date in its own order inside the Arabic wording.
                var generatedAt = snapshot.GeneratedAt.ToString("dd/MM/yyyy HH:mm", FrCulture);
                TextLine(right.Item(), isArabic ? $"أنشئ في \u202A{generatedAt}\u202C" : $"Généré le {generatedAt}", isArabic, 8, Colors.Grey.Darken1, alignRight: true);
            });
        });
    }

    /// <summary>
    /// Figures side by side in one shaded band, each under its label; in Arabic the first is on
    /// the right.
    /// </summary>
    private static void Stats(IContainer container, bool isArabic, params (string Label, string Value)[] stats)
    {
        // Each figure is a RelativeItem, so n figures split the band inside its 10-point padding
        // into n equal parts, each with 4 points of side padding.
        container.Background(Colors.Blue.Lighten5).Border(0.8f).BorderColor(Colors.Blue.Lighten3).Padding(10).Row(row =>
        {
            foreach (var (label, value) in Mirror(stats, isArabic))
            {
                row.RelativeItem().PaddingHorizontal(4).Column(column =>
                {
                    TextLine(column.Item(), label, isArabic, 7.5f, Colors.Grey.Darken1);
                    TextLine(column.Item(), value, isArabic, 12, Colors.Blue.Darken4, bold: true);
                });
            }
        });
    }

    /// <summary>
    /// There are four columns in the ratio 2 : 1.6 : 1.2 : 0.7. With fr-FR and "0.#", a share of
    /// 12.345 prints "12,3 %" and 50 prints "50 %".
    /// </summary>
    private static void Breakdown(ColumnDescriptor column, string title, IReadOnlyList<FinancialReportBreakdown> rows, bool isArabic)
    {
        Section(column, title, isArabic);
        // Share is a percentage, printed as the snapshot holds it.
        Table(column, isArabic, [2, 1.6f, 1.2f, 0.7f],
            [Label("Libellé", "البيان", isArabic), Label("Détail", "التفاصيل", isArabic), Label("Valeur", "القيمة", isArabic), Label("Part", "النسبة", isArabic)],
            rows.Select(r => new[] { r.Title, r.Subtitle, r.Value, r.Share.ToString("0.#", FrCulture) + " %" }));
    }

    /// <summary>
    /// A table with a header row that repeats on every page the rows run onto; in Arabic the
    /// columns run from the right. With no rows, a shaded line says there is nothing to show.
    /// </summary>
    private static void Table(ColumnDescriptor column, bool isArabic, float[] widths, string[] headers, IEnumerable<string[]> rows)
    {
        // The rows are materialised once, so the empty check and the cell loop use the same
        // enumeration of the caller's query.
        var body = rows.ToList();
        // An empty list gives the shaded no-data line alone, with no header row.
        if (body.Count == 0)
        {
            column.Item().Background(Colors.Grey.Lighten4).Padding(10)
                .Element(c => TextLine(c, Label("Aucune donnée pour cette période.", "لا توجد بيانات لهذه الفترة.", isArabic), isArabic, 9, Colors.Grey.Darken1));
            return;
        }
        column.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Widths are reversed together with the headers and cells, so width i still
                // belongs to header i and to cell i of every row.
                foreach (var width in Mirror(widths, isArabic))
                {
                    columns.RelativeColumn(width);
                }
            });
            table.Header(header =>
            {
                // Header cells are declared inside table.Header, which QuestPDF repeats on each
                // page the table runs onto.
                foreach (var text in Mirror(headers, isArabic))
                {
                    header.Cell().Background(Colors.Blue.Darken3).Padding(5)
                        .Element(c => TextLine(c, text, isArabic, 7.5f, Colors.White, bold: true));
                }
            });
            // Cells go into one flat sequence, row after row. QuestPDF fills each row up to the
            // column count and then wraps, which rebuilds the rows only when each row has as many
            // cells as there are widths.
            foreach (var cell in body.SelectMany(r => Mirror(r, isArabic)))
            {
                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5)
                    .Element(c => TextLine(c, cell, isArabic, 8, Colors.Grey.Darken4));
            }
        });
    }

    /// <summary>
    /// French titles are upper-cased with invariant casing; Arabic has no letter case, so Arabic
    /// titles are left as they are.
    /// </summary>
    private static void Section(ColumnDescriptor column, string title, bool isArabic)
    {
        column.Item().BorderBottom(0.7f).BorderColor(Colors.Grey.Lighten2).PaddingBottom(4)
            .Element(c => TextLine(c, isArabic ? title : title.ToUpperInvariant(), isArabic, 10, Colors.Blue.Darken4, bold: true));
    }

    /// <summary>
    /// Enumerable.Reverse returns a reversed sequence and leaves the array in its own order, so the
    /// caller's arrays are unchanged.
    /// </summary>
    private static IEnumerable<T> Mirror<T>(T[] items, bool isArabic) => isArabic ? Enumerable.Reverse(items) : items;
}
