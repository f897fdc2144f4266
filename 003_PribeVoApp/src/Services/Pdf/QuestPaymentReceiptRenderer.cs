/*
 * Produces a payment receipt PDF with QuestPDF, either as an A4 page or as a narrow roll receipt,
 * and returns the path of the written file. Build prepares the output folder, the Cairo font and
 * the license, derives the file name from the payment reference and encodes a QR image of the key
 * fields. It then lays out either A4Receipt or a single column of small blocks. Every block takes
 * the isArabic flag: Label picks one of two texts, OrFallback switches school fields to their
 * Arabic variants, and TextLine, CenterText or LabelValue set right-to-left direction or wrap
 * Latin text in left-to-right marks. The font flag is static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PribeVo.App.Services.Pdf;

public static class QuestPaymentReceiptRenderer
{
    /// <summary>
    /// At 72 points per inch, 80 / 25.4 × 72 ≈ 226.8 points; the roll page height is fixed at 680
    /// points, with 12-point margins on each side.
    /// </summary>
    private const float ReceiptWidthPoints = 226.8f;  // 80 mm
    private const float ReceiptHeightPoints = 680f;
    /// <summary>
    /// Set once RegisterFonts has run, whether or not the font file was found, so later calls
    /// return at once without checking the disk again.
    /// </summary>
    private static bool _fontsRegistered;
    /// <summary>
    /// Passed to date formatting so dates print as day/month/year with '/' separators whatever the
    /// machine's current culture is; the amount formats in this class do not pass it.
    /// </summary>
    private static readonly CultureInfo FrCulture = new("fr-FR");

    /// <summary>
    /// Writes the receipt into outputDirectory and returns the full file path. culture only matters
    /// when it equals "ar" in any letter case; every other value gives the non-Arabic texts. Any
    /// format other than ReceiptFormat.A4 gives the roll layout.
    /// </summary>
    public static string Build(
        Payment payment,
        Student? student,
        SchoolInfo school,
        string outputDirectory,
        string culture,
        ReceiptFormat format)
    {
        // Creates the folder and any missing parents, and does nothing if it already exists, so
        // GeneratePdf below has a target directory.
        Directory.CreateDirectory(outputDirectory);
        // Runs before the document is composed so the "Cairo" family named in the default text
        // style can resolve when the font file ships with the app.
        RegisterFonts();
        QuestPDF.Settings.License = LicenseType.Community;
        var isArabic = string.Equals(culture, "ar", StringComparison.OrdinalIgnoreCase);
        // A reference such as "A/15" becomes "A-15", giving "recu-A-15.pdf"; a blank reference
        // falls back to the payment Id, so Id 42 gives "recu-REC-42.pdf".
        var fileReference = string.IsNullOrWhiteSpace(payment.Reference) ? $"REC-{payment.Id}" : SanitizeFileName(payment.Reference);
        var outputPath = Path.Combine(outputDirectory, $"recu-{fileReference}.pdf");
        // Generated once before layout; both layouts draw the same PNG bytes.
        var qrBytes = CreateQrCode(payment, student, school);

        Document.Create(document =>
        {
            document.Page(page =>
            {
                if (format == ReceiptFormat.A4)
                {
                    page.Size(PageSizes.A4);
                    page.Margin(42);
                }
                else
                {
                    page.Size(ReceiptWidthPoints, ReceiptHeightPoints, Unit.Point);
                    page.Margin(12);
                }

                // Applies to every text below that does not set its own font, size or color.
                page.DefaultTextStyle(x => x.FontFamily("Cairo").FontSize(8.5f).FontColor(Colors.Grey.Darken3));

                if (format == ReceiptFormat.A4)
                {
                    // The A4 layout takes the whole content area, and the return skips the roll
                    // column below.
                    page.Content().Element(container => A4Receipt(container, payment, student, school, qrBytes, isArabic));
                    return;
                }

                // Roll layout: blocks stack top to bottom with 7 points between them, separated by
                // thin Divider lines.
                page.Content().Column(column =>
                {
                    column.Spacing(7);
                    column.Item().Element(container => Header(container, school, isArabic));
                    column.Item().Element(Divider);
                    column.Item().Element(container => TitleBlock(container, payment, isArabic));
                    column.Item().Element(Divider);
                    column.Item().Element(container => Details(container, payment, student, isArabic));
                    column.Item().Element(container => Amount(container, payment.Amount, isArabic));
                    // Notes get a row only when they contain non-blank text.
                    if (!string.IsNullOrWhiteSpace(payment.Notes))
                    {
                        column.Item().Element(container => LabelValue(container, Label("Notes", "ملاحظات", isArabic), payment.Notes!, isArabic));
                    }
                    column.Item().Element(Divider);
                    column.Item().Element(container => QrBlock(container, qrBytes, isArabic));
                    column.Item().PaddingTop(6).Element(container => Signature(container, isArabic));
                    column.Item().Element(Divider);
                    column.Item().Element(container => Footer(container, school, isArabic));
                    column.Item().Element(container => CenterText(container, Label("Thank you", "شكرا", isArabic), isArabic, 7, Colors.Grey.Darken1, bold: true));
                });
            });
        }).GeneratePdf(outputPath);

        return outputPath;
    }

    /// <summary>
    /// Builds the A4 page as bands 24 points apart: logo beside the title and receipt metadata,
    /// school address beside the student, the one-row items table, payment notes and QR beside the
    /// totals, and finally a stamp line.
    /// </summary>
    private static void A4Receipt(
        IContainer container,
        Payment payment,
        Student? student,
        SchoolInfo school,
        byte[] qrBytes,
        bool isArabic)
    {
        container.Column(column =>
        {
            column.Spacing(24);

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    // The logo is drawn only when the path is set and the file exists at render
                    // time; otherwise the fixed text "HA" is shown in its place.
                    if (!string.IsNullOrWhiteSpace(school.LogoPath) && File.Exists(school.LogoPath))
                    {
                        left.Item().Width(118).Height(92).Image(school.LogoPath!).FitArea();
                    }
                    else
                    {
                        left.Item().Text("HA").Bold().FontSize(58).FontColor(Colors.Blue.Medium);
                    }
                });

                // Fixed 240-point column for the title; each MetaLine puts its value in a
                // 110-point right-aligned cell.
                row.ConstantItem(240).Column(title =>
                {
                    TextLine(title.Item(), Label("Payment Receipt", "وصل الدفع", isArabic), isArabic, 24f, Colors.Black, true, true);
                    title.Item().PaddingTop(20).Element(c => MetaLine(c, Label("Receipt no.", "رقم الوصل", isArabic), OrDash(payment.Reference), isArabic));
                    title.Item().Element(c => MetaLine(c, Label("Payment date", "تاريخ الدفع", isArabic), FormatDateTime(payment.PaidAt), isArabic));
                    title.Item().Element(c => MetaLine(c, Label("Status", "الحالة", isArabic), OrDash(payment.Status), isArabic));
                });
            });

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(from =>
                {
                    from.Spacing(5);
                    TextLine(from.Item(), Label("From", "من", isArabic), isArabic, 10f, Colors.Black, true);
                    // In Arabic mode the Arabic name or address is used when non-blank, else the
                    // plain field; the second address line is printed only outside Arabic mode.
                    TextLine(from.Item(), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name, isArabic, 14f, Colors.Black, true);
                    TextLine(from.Item(), isArabic ? OrFallback(school.AddressAr, school.AddressLine1) : school.AddressLine1, isArabic, 9f, Colors.Black);
                    if (!isArabic && !string.IsNullOrWhiteSpace(school.AddressLine2))
                    {
                        TextLine(from.Item(), school.AddressLine2!, false, 9f, Colors.Black);
                    }
                    // The phone line is printed unconditionally with its "Tel: " prefix, so an
                    // empty phone still leaves the prefix.
                    from.Item().Text("Tel: " + school.Phone).FontSize(9).FontColor(Colors.Black);
                    if (!string.IsNullOrWhiteSpace(school.Mobile))
                    {
                        from.Item().Text("Mobile: " + school.Mobile).FontSize(9).FontColor(Colors.Black);
                    }
                    if (!string.IsNullOrWhiteSpace(school.Email))
                    {
                        from.Item().Text(school.Email).FontSize(9).FontColor(Colors.Black);
                    }
                });

                // Right-aligned recipient block; when student is null only the heading appears.
                row.ConstantItem(210).AlignRight().Column(to =>
                {
                    to.Spacing(5);
                    TextLine(to.Item(), Label("Bill to", "المترشح", isArabic), isArabic, 10f, Colors.Black, true, true);
                    if (student is not null)
                    {
                        TextLine(to.Item(), student.FullName, isArabic, 14f, Colors.Black, true, true);
                        // Registration number and phone pass false for isArabic, so they are never
                        // set right-to-left or wrapped in direction marks.
                        TextLine(to.Item(), student.RegistrationNumber, false, 9f, Colors.Black, false, true);
                        TextLine(to.Item(), Label("Permit", "الصنف", isArabic) + ": " + student.LicenseCategory, isArabic, 9f, Colors.Black, false, true);
                        TextLine(to.Item(), student.Phone, false, 9f, Colors.Black, false, true);
                        if (!string.IsNullOrWhiteSpace(student.NationalIdNumber))
                        {
                            TextLine(to.Item(), Label("ID", "رقم التعريف", isArabic) + ": " + student.NationalIdNumber, isArabic, 9f, Colors.Black, false, true);
                        }
                    }
                });
            });

            column.Item().PaddingTop(16).Element(c => A4ItemsTable(c, payment, isArabic));

            column.Item().Row(row =>
            {
                row.RelativeItem().Column(notes =>
                {
                    notes.Spacing(8);
                    TextLine(notes.Item(), Label("Payment instruction", "تعليمات الدفع", isArabic), isArabic, 10f, Colors.Black, true);
                    TextLine(notes.Item(), Label("Method", "الطريقة", isArabic) + ": " + OrDash(payment.Method), isArabic, 9f, Colors.Black);
                    if (!string.IsNullOrWhiteSpace(payment.Notes))
                    {
                        TextLine(notes.Item().PaddingTop(10), Label("Notes", "ملاحظات", isArabic), isArabic, 10f, Colors.Black, true);
                        TextLine(notes.Item(), payment.Notes!, isArabic, 9f, Colors.Black);
                    }
                    notes.Item().PaddingTop(10).Width(94).Height(94).Image(qrBytes).FitArea();
                    TextLine(notes.Item(), Label("Scan for receipt details", "امسح للتفاصيل", isArabic), isArabic, 8f, Colors.Grey.Darken1);
                });

                // Empty 30-point spacer between the notes and the totals.
                row.ConstantItem(30);

                row.ConstantItem(230).Column(totals =>
                {
                    totals.Spacing(8);
                    // Subtotal and amount paid both show payment.Amount, while discount, tax and
                    // balance due are constant "0 DA" strings. N0 uses the current culture, so
                    // 12500 prints as "12,500 DA" under en-US.
                    A4TotalLine(totals.Item(), Label("Subtotal", "المجموع", isArabic), $"{payment.Amount:N0} DA", isArabic, true);
                    A4TotalLine(totals.Item(), Label("Discount", "الخصم", isArabic), "0 DA", isArabic);
                    A4TotalLine(totals.Item(), Label("Tax", "الرسوم", isArabic), "0 DA", isArabic);
                    A4TotalLine(totals.Item(), Label("Amount paid", "المدفوع", isArabic), $"{payment.Amount:N0} DA", isArabic);

                    totals.Item().Background(Colors.Blue.Lighten5).Padding(10).Row(total =>
                    {
                        total.RelativeItem().Element(c => TextLine(c, Label("Balance Due", "الباقي", isArabic), isArabic, 11f, Colors.Black, true));
                        total.ConstantItem(100).Text("0 DA").Bold().FontSize(11).AlignRight();
                    });
                });
            });

            column.Item().PaddingTop(18).Row(row =>
            {
                row.RelativeItem();
                // The empty relative item takes the spare width, pushing the 170-point stamp box
                // to the right edge.
                row.ConstantItem(170).BorderTop(1).BorderColor(Colors.Blue.Medium).PaddingTop(8).Element(inner => CenterText(inner, Label("Stamp / Signature", "الختم / الإمضاء", isArabic), isArabic, 9f, Colors.Grey.Darken1));
            });
        });
    }

    /// <summary>
    /// Centred school identity for the roll receipt: an optional 42-point logo, then name,
    /// subtitle, address and contact lines in sizes from 12 down to 6.8 points.
    /// </summary>
    private static void Header(IContainer container, SchoolInfo school, bool isArabic)
    {
        container.AlignCenter().Column(column =>
        {
            column.Spacing(2);
            if (!string.IsNullOrWhiteSpace(school.LogoPath) && File.Exists(school.LogoPath))
            {
                column.Item().Width(42).Height(42).AlignCenter().Image(school.LogoPath!).FitArea();
            }

            CenterText(column.Item(), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name, isArabic, 12f, Colors.Blue.Darken4, true);
            CenterText(column.Item(), isArabic ? OrFallback(school.SubTitleAr, school.SubTitle) : school.SubTitle, isArabic, 7.2f, Colors.Grey.Darken1);
            CenterText(column.Item(), isArabic ? OrFallback(school.AddressAr, school.AddressLine1) : school.AddressLine1, isArabic, 7.0f, Colors.Grey.Darken1);
            if (!isArabic && !string.IsNullOrWhiteSpace(school.AddressLine2))
            {
                CenterText(column.Item(), school.AddressLine2!, false, 7.0f, Colors.Grey.Darken1);
            }

            // Contact lines pass false for isArabic so numbers and the Latin prefixes stay
            // left-to-right in both modes.
            CenterText(column.Item(), "Tel: " + school.Phone, false, 7.0f, Colors.Grey.Darken1);
            if (!string.IsNullOrWhiteSpace(school.Mobile))
            {
                CenterText(column.Item(), "Mobile: " + school.Mobile!, false, 7.0f, Colors.Grey.Darken1);
            }
            if (!string.IsNullOrWhiteSpace(school.Email))
            {
                CenterText(column.Item(), school.Email!, false, 6.8f, Colors.Grey.Darken1);
            }
        });
    }

    /// <summary>
    /// Four relative columns in the ratio 3 : 1.2 : 1 : 1.3; out of 6.5 units the description gets
    /// 3, about 46 percent of the width. A blue header row is followed by exactly one data row for
    /// the payment.
    /// </summary>
    private static void A4ItemsTable(IContainer container, Payment payment, bool isArabic)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(3);
                columns.RelativeColumn(1.2f);
                columns.RelativeColumn(1);
                columns.RelativeColumn(1.3f);
            });

            table.Header(header =>
            {
                header.Cell().Background(Colors.Blue.Medium).PaddingVertical(7).PaddingHorizontal(10)
                    .Text(Label("DESCRIPTION", "الوصف", isArabic)).FontSize(8).Bold().FontColor(Colors.White);
                header.Cell().Background(Colors.Blue.Medium).PaddingVertical(7).PaddingHorizontal(10).AlignRight()
                    .Text(Label("METHOD", "الطريقة", isArabic)).FontSize(8).Bold().FontColor(Colors.White);
                header.Cell().Background(Colors.Blue.Medium).PaddingVertical(7).PaddingHorizontal(10).AlignRight()
                    .Text(Label("STATUS", "الحالة", isArabic)).FontSize(8).Bold().FontColor(Colors.White);
                header.Cell().Background(Colors.Blue.Medium).PaddingVertical(7).PaddingHorizontal(10).AlignRight()
                    .Text(Label("AMOUNT", "المبلغ", isArabic)).FontSize(8).Bold().FontColor(Colors.White);
            });

            table.Cell().PaddingVertical(12).PaddingHorizontal(10)
                .Text(OrDash(payment.Purpose)).FontSize(9).FontColor(Colors.Black);
            table.Cell().PaddingVertical(12).PaddingHorizontal(10).AlignRight()
                .Text(OrDash(payment.Method)).FontSize(9).FontColor(Colors.Black);
            table.Cell().PaddingVertical(12).PaddingHorizontal(10).AlignRight()
                .Text(OrDash(payment.Status)).FontSize(9).FontColor(Colors.Black);
            table.Cell().PaddingVertical(12).PaddingHorizontal(10).AlignRight()
                .Text($"{payment.Amount:N0} DA").Bold().FontSize(9).FontColor(Colors.Black);
        });
    }

    /// <summary>
    /// Label fills the remaining width on the left; the value sits in a 100-point right-aligned
    /// cell, and bold applies to both.
    /// </summary>
    private static void A4TotalLine(IContainer container, string label, string value, bool isArabic, bool bold = false)
    {
        container.Row(row =>
        {
            row.RelativeItem().Element(c => TextLine(c, label, isArabic, 9f, Colors.Black, bold));
            // The text descriptor is kept so Bold can be added after the chain only when
            // requested.
            var amount = row.ConstantItem(100).Text(value).FontSize(9).FontColor(Colors.Black).AlignRight();
            if (bold) amount.Bold();
        });
    }

    private static void MetaLine(IContainer container, string label, string value, bool isArabic)
    {
        container.Row(row =>
        {
            row.RelativeItem().Element(c => TextLine(c, label, isArabic, 8.5f, Colors.Grey.Darken1));
            row.ConstantItem(110).Text(value).FontSize(8.5f).FontColor(Colors.Black).AlignRight();
        });
    }

    /// <summary>
    /// Roll receipt title: heading, the reference in a tinted bordered badge, and the payment date
    /// below it.
    /// </summary>
    private static void TitleBlock(IContainer container, Payment payment, bool isArabic)
    {
        container.AlignCenter().Column(column =>
        {
            column.Spacing(2);
            CenterText(column.Item(), Label("PAYMENT RECEIPT", "وصل الدفع", isArabic), isArabic, 11f, Colors.Blue.Darken4, true);
            // OrDash shows "-" when the reference is blank, so the badge is never empty.
            column.Item().AlignCenter().Background(Colors.Blue.Lighten5)
                .Border(1).BorderColor(Colors.Blue.Lighten4)
                .PaddingHorizontal(8).PaddingVertical(3)
                .Text(OrDash(payment.Reference)).FontSize(8.2f).Bold().FontColor(Colors.Blue.Darken4);
            CenterText(column.Item(), FormatDateTime(payment.PaidAt), false, 7.2f, Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// Payment rows always appear; the four student rows follow a divider only when a student is
    /// supplied. Phone goes through OrDash, the other student fields are printed as they are.
    /// </summary>
    private static void Details(IContainer container, Payment payment, Student? student, bool isArabic)
    {
        container.Column(column =>
        {
            column.Spacing(4);
            LabelValue(column.Item(), Label("Mode", "طريقة الدفع", isArabic), OrDash(payment.Method), isArabic);
            LabelValue(column.Item(), Label("Motif", "السبب", isArabic), OrDash(payment.Purpose), isArabic);
            LabelValue(column.Item(), Label("Statut", "الحالة", isArabic), OrDash(payment.Status), isArabic);

            if (student is not null)
            {
                column.Item().PaddingTop(4).Element(Divider);
                LabelValue(column.Item(), Label("Candidat", "المترشح", isArabic), student.FullName, isArabic);
                LabelValue(column.Item(), Label("Dossier", "رقم الملف", isArabic), student.RegistrationNumber, isArabic);
                LabelValue(column.Item(), Label("Permis", "صنف الرخصة", isArabic), student.LicenseCategory, isArabic);
                LabelValue(column.Item(), Label("Telephone", "الهاتف", isArabic), OrDash(student.Phone), isArabic);
            }
        });
    }

    /// <summary>
    /// Draws one label/value pair in a row with an 82-point label cell; the side each part sits on
    /// depends on the language mode.
    /// </summary>
    private static void LabelValue(IContainer container, string label, string value, bool isArabic)
    {
        container.Row(row =>
        {
            // Row items are placed left to right, so in Arabic mode the value comes first and the
            // label ends up on the right. An Arabic value is set right-to-left and right-aligned;
            // any other value is wrapped with Ltr and left-aligned, so "B-123" keeps its order.
            if (isArabic)
            {
                (IsArabicText(value)
                    ? row.RelativeItem().ContentFromRightToLeft().AlignRight()
                    : row.RelativeItem().AlignLeft())
                    .Text(IsArabicText(value) ? value : Ltr(value)).FontSize(8).Bold().FontColor(Colors.Grey.Darken4);
                row.ConstantItem(82).ContentFromRightToLeft().AlignRight().Text(label).FontSize(7.2f).FontColor(Colors.Grey.Darken1);
            }
            else
            {
                row.ConstantItem(82).Text(label).FontSize(7.2f).FontColor(Colors.Grey.Darken1);
                row.RelativeItem().Text(value).FontSize(8).Bold().FontColor(Colors.Grey.Darken4).AlignRight();
            }
        });
    }

    /// <summary>
    /// Heading with a thin bottom rule; outside Arabic mode the title is upper-cased with invariant
    /// rules, while Arabic titles are left as given.
    /// </summary>
    private static void Section(IContainer container, string title, bool isArabic)
    {
        container.BorderBottom(0.7f).BorderColor(Colors.Grey.Lighten2).PaddingBottom(3).Element(inner =>
            TextLine(inner, isArabic ? title : title.ToUpperInvariant(), isArabic, 9f, Colors.Blue.Darken4, true));
    }

    /// <summary>
    /// Tinted, rounded box with the label above the figure; the figure always passes false for
    /// isArabic so digits and "DA" stay left-to-right.
    /// </summary>
    private static void Amount(IContainer container, decimal amount, bool isArabic)
    {
        container.PaddingTop(2).Border(1).BorderColor(Colors.Blue.Lighten3)
            .CornerRadius(6).Background(Colors.Blue.Lighten5).PaddingVertical(7).Column(column =>
            {
                CenterText(column.Item(), Label("AMOUNT", "المبلغ", isArabic), isArabic, 7.2f, Colors.Blue.Darken3, true);
                CenterText(column.Item(), $"{amount:N0} DA", false, 18f, Colors.Blue.Darken4, true);
            });
    }

    /// <summary>
    /// The QR image gets a 94 by 94 point box inside 5 points of padding and a light border, with a
    /// caption underneath.
    /// </summary>
    private static void QrBlock(IContainer container, byte[] qrBytes, bool isArabic)
    {
        container.AlignCenter().Column(column =>
        {
            column.Spacing(4);
            column.Item()
                .Border(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Padding(5).Width(94).Height(94).AlignCenter()
                .Image(qrBytes).FitArea();
            CenterText(column.Item(), Label("Scan for payment and candidate details", "امسح لعرض تفاصيل الدفع والمترشح", isArabic), isArabic, 6.5f, Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// Thin rule with the stamp caption beneath it, pushed 18 points below the QR block.
    /// </summary>
    private static void Signature(IContainer container, bool isArabic)
    {
        container.PaddingTop(18).Column(column =>
        {
            column.Item().LineHorizontal(0.6f).LineColor(Colors.Grey.Lighten2);
            CenterText(column.Item().PaddingTop(4), Label("Stamp / Signature", "الختم / الإمضاء", isArabic), isArabic, 6.8f, Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// Arabic mode prints the agreement number as stored, a blank one becoming empty; other modes
    /// hide it when blank or exactly "N/A" and otherwise prefix "Agrement: ". An empty footer line
    /// is not drawn.
    /// </summary>
    private static void Footer(IContainer container, SchoolInfo school, bool isArabic)
    {
        var footer = isArabic
            ? OrFallback(school.AgreementNumber, string.Empty)
            : string.IsNullOrWhiteSpace(school.AgreementNumber) || school.AgreementNumber == "N/A"
                ? string.Empty
                : "Agrement: " + school.AgreementNumber;

        container.AlignCenter().Column(column =>
        {
            column.Spacing(2);
            if (!string.IsNullOrWhiteSpace(footer))
            {
                CenterText(column.Item(), footer, isArabic, 6.5f, Colors.Grey.Darken1);
            }
            // This timestamp is the moment of rendering, taken from AlgeriaBusinessTime.LocalNow,
            // not the payment date.
            CenterText(column.Item(), AlgeriaBusinessTime.LocalNow.ToString("dd/MM/yyyy HH:mm", FrCulture), false, 6.5f, Colors.Grey.Darken1);
        });
    }

    private static void Divider(IContainer container)
    {
        container.LineHorizontal(0.6f).LineColor(Colors.Grey.Lighten2);
    }

    /// <summary>
    /// Centred text; in Arabic mode the container is switched to right-to-left before centring.
    /// Callers pass false for phone numbers, dates and amounts so those stay left-to-right.
    /// </summary>
    private static void CenterText(IContainer container, string text, bool isArabic, float size, string color, bool bold = false)
    {
        var textDescriptor = isArabic
            ? container.ContentFromRightToLeft().AlignCenter().Text(text)
            : container.AlignCenter().Text(text);
        textDescriptor.FontSize(size).FontColor(color);
        if (bold)
        {
            textDescriptor.Bold();
        }
    }

    /// <summary>
    /// Three cases: Arabic mode with Arabic text is set right-to-left and right-aligned; otherwise
    /// the text is right-aligned only when alignRight is set. In Arabic mode, text with no Arabic
    /// character is wrapped with Ltr, so "AB-12" keeps its order.
    /// </summary>
    private static void TextLine(IContainer container, string text, bool isArabic, float size, string color, bool bold = false, bool alignRight = false)
    {
        var textDescriptor = isArabic && IsArabicText(text)
            ? container.ContentFromRightToLeft().AlignRight().Text(text)
            : alignRight
                ? container.AlignRight().Text(isArabic && !IsArabicText(text) ? Ltr(text) : text)
                : container.Text(isArabic && !IsArabicText(text) ? Ltr(text) : text);
        textDescriptor.FontSize(size).FontColor(color);
        if (bold)
        {
            textDescriptor.Bold();
        }
    }

    /// <summary>
    /// Builds the QR payload as "KEY: value" lines: school name, reference, date, amount, method
    /// and status, then three student lines when a student is given, and the school phone last.
    /// </summary>
    private static byte[] CreateQrCode(Payment payment, Student? student, SchoolInfo school)
    {
        var lines = new List<string>
        {
            "AUTO-ECOLE: " + school.Name,
            "RECU: " + OrDash(payment.Reference),
            $"DATE: {payment.PaidAt:dd/MM/yyyy HH:mm}",
            $"MONTANT: {payment.Amount:N0} DA",
            "MODE: " + OrDash(payment.Method),
            "STATUT: " + OrDash(payment.Status)
        };
        if (student is not null)
        {
            lines.Add("CANDIDAT: " + student.FullName);
            lines.Add("DOSSIER: " + student.RegistrationNumber);
            lines.Add("PERMIS: " + student.LicenseCategory);
        }
        lines.Add("TEL: " + school.Phone);
        // Fields are joined with a single '\n' and no trailing newline.
        var content = string.Join('\n', lines);
        using var generator = new QRCodeGenerator();
        // Error correction level M; the generator and the QR data are disposed when the method
        // returns, after the PNG bytes exist.
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var qr = new PngByteQRCode(data);
        // 8 pixels per module in the PNG; FitArea scales the image to its box when drawn.
        return qr.GetGraphic(8);
    }

    /// <summary>
    /// Returns the first argument unless isArabic is true.
    /// </summary>
    internal static string Label(string french, string arabic, bool isArabic) => isArabic ? arabic : french;
    /// <summary>
    /// Whitespace-only values count as missing, so "  " yields the fallback.
    /// </summary>
    internal static string OrFallback(string? preferred, string fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
    }
    /// <summary>
    /// Surrounds the value with U+202A LEFT-TO-RIGHT EMBEDDING and U+202C POP DIRECTIONAL
    /// FORMATTING so Latin text and digits keep their order inside right-to-left text.
    /// </summary>
    internal static string Ltr(string value) => "\u202A" + value + "\u202C";
    /// <summary>
    /// True when any character lies in the Unicode Arabic block U+0600–U+06FF; one Arabic letter is
    /// enough, so mixed text counts as Arabic, and an empty string is false.
    /// </summary>
    internal static bool IsArabicText(string value) => value.Any(c => c >= 0x0600 && c <= 0x06FF);

    /// <summary>
    /// Registers the Cairo font with QuestPDF at most once per process, guarded by the static flag.
    /// </summary>
    internal static void RegisterFonts()
    {
        if (_fontsRegistered)
        {
            return;
        }

        // Looked up under Assets/Fonts next to the application binaries; if the file is missing,
        // nothing is registered.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Cairo-Variable.ttf");
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            QuestPDF.Drawing.FontManager.RegisterFont(stream);
        }
        _fontsRegistered = true;
    }

    /// <summary>
    /// Formats with the fr-FR culture, so the result is day/month/year with 24-hour time, for
    /// example "05/03/2025 14:07".
    /// </summary>
    private static string FormatDateTime(DateTime d) => d.ToString("dd/MM/yyyy HH:mm", FrCulture);
    /// <summary>
    /// Blank or whitespace-only values become "-" so empty cells and lines stay visible.
    /// </summary>
    internal static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
    /// <summary>
    /// Replaces each character the platform forbids in file names with '-' and trims dashes at both
    /// ends, so "/A/15/" gives "A-15".
    /// </summary>
    internal static string SanitizeFileName(string input)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = input.Select(c => invalid.Contains(c) ? '-' : c).ToArray();
        return new string(chars).Trim('-');
    }
}
