/*
 * Renders a one-page A4 PDF agenda of a day's lessons and exams for a school, in Arabic or in a
 * Latin-script layout, and returns the written file path. Build creates the output folder,
 * registers the Cairo font once per process, and then lays out a header, a count summary, and a
 * titled section per list, each showing either a table or an empty-state note. The private helpers
 * are composed inside QuestPDF containers. TextLine is the single point where right-to-left
 * direction and alignment are decided, and Label chooses between the two label strings.
 */
using PribeVo.Core.Services;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace PribeVo.App.Services.Pdf;

public static class QuestDailyAgendaRenderer
{
    /// <summary>
    /// Static flag shared by every Build call, so the font file is read at most once per process.
    /// </summary>
    private static bool _fontsRegistered;
    /// <summary>
    /// Dates, times and counts are always formatted with this culture, even when the Arabic layout
    /// is chosen.
    /// </summary>
    private static readonly CultureInfo FrCulture = new("fr-FR");

    public static string Build(
        DateTime date,
        IReadOnlyList<DailyAgendaLesson> lessons,
        IReadOnlyList<DailyAgendaExam> exams,
        SchoolInfo school,
        string outputDirectory,
        string culture)
    {
        // The folder must exist before GeneratePdf writes into it; nested missing folders are
        // created as well.
        Directory.CreateDirectory(outputDirectory);
        RegisterFonts();
        QuestPDF.Settings.License = LicenseType.Community;

        // Only an exact "ar" (any case) turns on the Arabic layout; "ar-DZ" or "fr" give the Latin
        // layout.
        var isArabic = string.Equals(culture, "ar", StringComparison.OrdinalIgnoreCase);
        // The file name depends only on the date, so two agendas for the same day map to the same
        // path, for example agenda-2024-03-05.pdf.
        var path = Path.Combine(outputDirectory, $"agenda-{date:yyyy-MM-dd}.pdf");

        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                // Every text inherits the Cairo family, which RegisterFonts loads before this
                // runs.
                page.DefaultTextStyle(x => x.FontFamily("Cairo").FontSize(9).FontColor(Colors.Grey.Darken4));
                page.Content().Column(column =>
                {
                    column.Spacing(16);
                    // Items are stacked top to bottom in the order added, 16 points apart.
                    column.Item().Element(c => Header(c, school, date, isArabic));
                    column.Item().Element(c => Summary(c, lessons.Count, exams.Count, isArabic));

                    column.Item().Element(c => Section(c, Label("Lessons", "الحصص", isArabic), isArabic));
                    if (lessons.Count == 0)
                    {
                        column.Item().Element(c => Empty(c, Label("No lessons scheduled for today.", "لا توجد حصص مبرمجة اليوم.", isArabic), isArabic));
                    }
                    else
                    {
                        column.Item().Element(c => LessonsTable(c, lessons, isArabic));
                    }

                    column.Item().Element(c => Section(c, Label("Exams", "الامتحانات", isArabic), isArabic));
                    if (exams.Count == 0)
                    {
                        column.Item().Element(c => Empty(c, Label("No exams scheduled for today.", "لا توجد امتحانات مبرمجة اليوم.", isArabic), isArabic));
                    }
                    else
                    {
                        column.Item().Element(c => ExamsTable(c, exams, culture, isArabic));
                    }
                });
                // Prints the school name and the formatted value of AlgeriaBusinessTime.LocalNow,
                // which is the moment of rendering rather than the agenda date.
                page.Footer().AlignCenter().Text($"{school.Name} - {AlgeriaBusinessTime.LocalNow:dd/MM/yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(path);

        return path;
    }

    private static void Header(IContainer container, SchoolInfo school, DateTime date, bool isArabic)
    {
        container.Row(row =>
        {
            // The logo and its 14-point spacer are added only when the path is non-blank and the
            // file is present. Otherwise the name column starts at the left edge.
            if (!string.IsNullOrWhiteSpace(school.LogoPath) && File.Exists(school.LogoPath))
            {
                row.ConstantItem(58).Height(52).Image(school.LogoPath).FitArea();
                row.ConstantItem(14);
            }
            row.RelativeItem().Column(left =>
            {
                left.Spacing(2);
                // In Arabic, a blank Arabic name or subtitle falls back to the Latin value through
                // OrFallback.
                TextLine(left.Item(), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name, isArabic, 16, Colors.Blue.Darken4, bold: true);
                TextLine(left.Item(), isArabic ? OrFallback(school.SubTitleAr, school.SubTitle) : school.SubTitle, isArabic, 8, Colors.Grey.Darken1);
                // Passes false for isArabic so the phone line stays left-to-right in both layouts.
                TextLine(left.Item(), "Tel: " + school.Phone, false, 8, Colors.Grey.Darken2);
            });
            row.ConstantItem(210).Column(right =>
            {
                right.Spacing(3);
                TextLine(right.Item(), Label("DAILY AGENDA", "برنامج اليوم", isArabic), isArabic, 18, Colors.Blue.Darken4, bold: true, alignRight: true);
                // The date keeps the fr-FR day name, for example "mardi 05/03/2024", in both
                // layouts.
                right.Item().AlignRight().Text(date.ToString("dddd dd/MM/yyyy", FrCulture)).FontSize(10).FontColor(Colors.Grey.Darken2);
            });
        });
    }

    private static void Summary(IContainer container, int lessonCount, int examCount, bool isArabic)
    {
        container.Background(Colors.Blue.Lighten5).Border(0.8f).BorderColor(Colors.Blue.Lighten3).Padding(12).Row(row =>
        {
            row.RelativeItem().Element(c => Stat(c, Label("Lessons", "الحصص", isArabic), lessonCount.ToString(FrCulture), isArabic));
            row.ConstantItem(12);
            row.RelativeItem().Element(c => Stat(c, Label("Exams", "الامتحانات", isArabic), examCount.ToString(FrCulture), isArabic));
            row.ConstantItem(12);
            // The total is just the sum of the two counts, so 5 lessons and 2 exams show 7.
            row.RelativeItem().Element(c => Stat(c, Label("Total", "المجموع", isArabic), (lessonCount + examCount).ToString(FrCulture), isArabic));
        });
    }

    private static void Stat(IContainer container, string label, string value, bool isArabic)
    {
        container.Column(column =>
        {
            TextLine(column.Item(), label, isArabic, 8, Colors.Grey.Darken1, alignRight: isArabic);
            // Numbers are never rendered right-to-left but are always right-aligned.
            TextLine(column.Item(), value, false, 18, Colors.Blue.Darken4, bold: true, alignRight: true);
        });
    }

    private static void Section(IContainer container, string title, bool isArabic)
    {
        // Latin titles are upper-cased, so "Lessons" becomes "LESSONS". Arabic titles are left
        // unchanged.
        container.BorderBottom(0.7f).BorderColor(Colors.Grey.Lighten2).PaddingBottom(4).Element(c => TextLine(c, isArabic ? title : title.ToUpperInvariant(), isArabic, 10, Colors.Blue.Darken4, bold: true));
    }

    private static void LessonsTable(IContainer container, IReadOnlyList<DailyAgendaLesson> rows, bool isArabic)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The time column is a fixed 54 points. The other five columns share the remaining
                // width by weight; here the candidate column gets 1.7 of the total 5.9.
                columns.ConstantColumn(54);
                columns.RelativeColumn(1.7f);
                columns.RelativeColumn(1.2f);
                columns.RelativeColumn(1.3f);
                columns.RelativeColumn(0.9f);
                columns.RelativeColumn(0.8f);
            });
            // QuestPDF fills cells left to right, so exactly six header cells and six body cells
            // per row keep every value under its own column.
            HeaderCell(table, Label("Time", "الوقت", isArabic));
            HeaderCell(table, Label("Candidate", "المترشح", isArabic));
            HeaderCell(table, Label("Instructor", "المدرب", isArabic));
            HeaderCell(table, Label("Vehicle", "المركبة", isArabic));
            HeaderCell(table, Label("Type", "النوع", isArabic));
            HeaderCell(table, Label("Status", "الحالة", isArabic));
            foreach (var row in rows)
            {
                BodyCell(table, row.StartsAt.ToString("HH:mm", FrCulture));
                // The name and registration number share one cell on two lines.
                BodyCell(table, row.StudentName + "\n" + row.RegistrationNumber);
                BodyCell(table, row.InstructorName);
                BodyCell(table, row.VehicleLabel);
                BodyCell(table, row.Type);
                BodyCell(table, row.Status);
            }
        });
    }

    private static void ExamsTable(IContainer container, IReadOnlyList<DailyAgendaExam> rows, string culture, bool isArabic)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(54);
                columns.RelativeColumn(1.7f);
                columns.RelativeColumn(1.1f);
                columns.RelativeColumn(1.4f);
                columns.RelativeColumn(1.2f);
                columns.RelativeColumn(0.8f);
            });
            HeaderCell(table, Label("Time", "الوقت", isArabic));
            HeaderCell(table, Label("Candidate", "المترشح", isArabic));
            HeaderCell(table, Label("Type", "النوع", isArabic));
            HeaderCell(table, Label("Center", "المركز", isArabic));
            HeaderCell(table, Label("Wilaya", "الولاية", isArabic));
            HeaderCell(table, Label("Status", "الحالة", isArabic));
            foreach (var row in rows)
            {
                BodyCell(table, row.ScheduledAt.ToString("HH:mm", FrCulture));
                BodyCell(table, row.StudentName + "\n" + row.RegistrationNumber);
                BodyCell(table, row.Type);
                // A blank center shows "-" instead of an empty cell.
                BodyCell(table, string.IsNullOrWhiteSpace(row.Center) ? "-" : row.Center);
                // The wilaya text is converted through AlgeriaGeoData using the raw culture
                // string, not the isArabic flag.
                BodyCell(table, AlgeriaGeoData.Localize(row.Wilaya, culture));
                BodyCell(table, row.Status);
            }
        });
    }

    private static void HeaderCell(TableDescriptor table, string text)
    {
        // Header cells use white bold text on a dark blue background and take no direction flag,
        // so they are always laid out left-to-right.
        table.Cell().Background(Colors.Blue.Darken3).Padding(6).Text(text).FontSize(7.5f).Bold().FontColor(Colors.White);
    }

    private static void BodyCell(TableDescriptor table, string text)
    {
        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(6).Text(text).FontSize(8).FontColor(Colors.Grey.Darken4);
    }

    private static void Empty(IContainer container, string text, bool isArabic)
    {
        container.Background(Colors.Grey.Lighten4).Padding(12).Element(c => TextLine(c, text, isArabic, 9, Colors.Grey.Darken1, alignRight: isArabic));
    }

    private static void TextLine(IContainer container, string text, bool isArabic, float size, string color, bool bold = false, bool alignRight = false)
    {
        // Arabic text is always right-to-left and right-aligned, whatever alignRight says.
        // alignRight only matters for non-Arabic text.
        var styled = (isArabic
            ? container.ContentFromRightToLeft().AlignRight()
            : alignRight ? container.AlignRight() : container)
            .Text(text)
            .FontSize(size)
            .FontColor(color);
        // Bold is applied to the text descriptor after the size and color have been set on it.
        if (bold)
        {
            styled.Bold();
        }
    }

    private static string Label(string french, string arabic, bool isArabic)
    {
        // The first argument is returned for every non-Arabic layout.
        return isArabic ? arabic : french;
    }

    /// <summary>
    /// Whitespace-only values count as missing, just like null or empty.
    /// </summary>
    private static string OrFallback(string preferred, string fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
    }

    private static void RegisterFonts()
    {
        if (_fontsRegistered)
        {
            return;
        }
        var fontPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Cairo-Variable.ttf");
        // If the font file is absent, nothing is registered and the flag is still set below, so
        // later calls do not look for the file again.
        if (File.Exists(fontPath))
        {
            using var stream = File.OpenRead(fontPath);
            FontManager.RegisterFont(stream);
        }
        _fontsRegistered = true;
    }
}
