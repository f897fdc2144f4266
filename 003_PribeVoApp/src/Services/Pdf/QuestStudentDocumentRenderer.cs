/*
 * Writes the four candidate documents as A4 PDFs through QuestPDF. Each public builder picks
 * Arabic or French from the culture and writes its body as a callback of Section, Fields,
 * Paragraph, Article and Signatures calls. It hands that callback to Build, which creates the
 * folder, sets fonts and licence, and places the body under the shared header with the footer
 * below. The helpers append into the same ColumnDescriptor, so call order is the order on the
 * page. TextLine, IsArabic, FormatDate and Money are internal so the financial report renderer
 * reuses them. Label, OrFallback, OrDash, Ltr and the font setup come through the static import of
 * the payment receipt renderer.
 */
using System.Globalization;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static PribeVo.App.Services.Pdf.QuestPaymentReceiptRenderer;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Renders the candidate documents (student file, exam-eligibility attestation, training contract,
/// exam convocation) to A4 PDF files, with labels and text direction chosen by culture.
/// </summary>
public static class QuestStudentDocumentRenderer
{
    /// <summary>
    /// fr-FR fixes number and date formatting in both languages; in Arabic sentences those strings
    /// are then passed through Ltr or Embed.
    /// </summary>
    private static readonly CultureInfo FrCulture = new("fr-FR");

    /// <summary>
    /// Identity, training progress and file checklist of the candidate; `includeFinance` adds the
    /// prices and what is still owed. Returns the written file's path.
    /// </summary>
    public static string BuildStudentFile(Student student, PermitType permit, SchoolInfo school, string outputDirectory, string culture, bool includeFinance)
    {
        var isArabic = IsArabic(culture);
        // The file name comes from FileKey alone, so exporting the same candidate's file again
        // writes to the same path.
        return Build(outputDirectory, $"dossier-{FileKey(student)}.pdf", school, Label("DOSSIER CANDIDAT", "ملف المترشح", isArabic), isArabic, column =>
        {
            Section(column, Label("Identité", "الهوية", isArabic), isArabic);
            Identity(column, student, isArabic);
            Section(column, Label("Formation", "التكوين", isArabic), isArabic);
            // Hours read as completed over required after the status; 12 completed code hours
            // against 30 required prints "(12 / 30 h)".
            Fields(column, isArabic,
                (Label("Catégorie", "الصنف", isArabic), student.LicenseCategory),
                (Label("Permis", "الرخصة", isArabic), PermitName(permit, isArabic)),
                (Label("Code", "قانون المرور", isArabic), $"{student.CodeStatus} ({student.CodeHoursCompleted} / {permit.CodeHoursRequired} h)"),
                (Label("Conduite", "السياقة", isArabic), $"{student.DrivingStatus} ({student.DrivingHoursCompleted} / {permit.DrivingHoursRequired} h)"),
                (Label("Étape", "المرحلة", isArabic), student.CurrentTrainingStage),
                (Label("Statut", "الحالة", isArabic), student.Status));
            Section(column, Label("Pièces du dossier", "وثائق الملف", isArabic), isArabic);
            // Each of the five document flags prints as received or missing in the chosen
            // language.
            Fields(column, isArabic,
                (Label("Certificat médical", "الشهادة الطبية", isArabic), Received(student.MedicalCertificateReceived, isArabic)),
                (Label("Photos", "الصور الشمسية", isArabic), Received(student.PhotosReceived, isArabic)),
                (Label("Certificat de résidence", "شهادة الإقامة", isArabic), Received(student.ResidenceCertificateReceived, isArabic)),
                (Label("Extrait de naissance", "شهادة الميلاد", isArabic), Received(student.BirthCertificateReceived, isArabic)),
                (Label("Carte de groupe sanguin", "بطاقة فصيلة الدم", isArabic), Received(student.BloodTypeCardReceived, isArabic)));
            // The financial section is added only on request, and before the notes, so notes stay
            // last.
            if (includeFinance)
            {
                Section(column, Label("Situation financière", "الوضعية المالية", isArabic), isArabic);
                Finance(column, student, isArabic);
            }
            // Blank notes add no section.
            if (!string.IsNullOrWhiteSpace(student.Notes))
            {
                Section(column, Label("Notes", "ملاحظات", isArabic), isArabic);
                Paragraph(column, student.Notes, isArabic);
            }
        });
    }

    /// <summary>
    /// States that the candidate followed the training and may sit the exam. Eligibility is decided
    /// by the caller; this only prints it.
    /// </summary>
    public static string BuildAttestation(Student student, PermitType permit, SchoolInfo school, string outputDirectory, string culture)
    {
        var isArabic = IsArabic(culture);
        return Build(outputDirectory, $"attestation-{FileKey(student)}.pdf", school, Label("ATTESTATION D'ÉLIGIBILITÉ À L'EXAMEN", "شهادة الأهلية لاجتياز الامتحان", isArabic), isArabic, column =>
        {
            // Embed applies Ltr only to values without Arabic letters, so a Latin director name or
            // an agreement number keeps its own order inside the Arabic sentence.
            Paragraph(column, isArabic
                ? $"أنا الممضي أسفله، {Embed(school.Director, true)}، مدير {Embed(OrFallback(school.NameAr, school.Name), true)}، المعتمدة تحت رقم {Embed(school.AgreementNumber, true)}، أشهد أن المترشح(ة):"
                : $"Je soussigné(e), {school.Director}, directeur de l'établissement {school.Name}, agréé sous le n° {school.AgreementNumber}, atteste que le (la) candidat(e) :", isArabic);
            // The identity table sits between the two sentences, which is why the opening sentence
            // ends with a colon.
            Identity(column, student, isArabic);
            // The hours printed are the hours the candidate completed, not the hours the permit
            // requires; in Arabic each number is the fr-FR string passed through Ltr.
            Paragraph(column, isArabic
                ? $"قد تابع(ت) التكوين النظري والتطبيقي لرخصة السياقة صنف {Embed(student.LicenseCategory, true)} ({Embed(PermitName(permit, true), true)})، بمجموع {Ltr(student.CodeHoursCompleted.ToString(FrCulture))} ساعة في قانون المرور و{Ltr(student.DrivingHoursCompleted.ToString(FrCulture))} ساعة في السياقة، وتتوفر فيه الشروط لاجتياز امتحان رخصة السياقة."
                : $"a suivi la formation théorique et pratique du permis de conduire de catégorie {student.LicenseCategory} ({PermitName(permit, false)}), soit {student.CodeHoursCompleted} heures de code et {student.DrivingHoursCompleted} heures de conduite, et remplit les conditions pour se présenter à l'examen du permis de conduire.", isArabic);
            Paragraph(column, Label(
                "La présente attestation est délivrée à l'intéressé(e) pour servir et valoir ce que de droit.",
                "سلمت هذه الشهادة للمعني(ة) للاستعمال في حدود ما يسمح به القانون.", isArabic), isArabic);
            // Passing null leaves out the candidate's box, so only the director signs, and an
            // empty slot fills the other half of the row.
            Signatures(column, school, null, isArabic);
        });
    }

    /// <summary>
    /// The training agreement between the school and the candidate; `includeFinance` adds the
    /// agreed price and what is still owed.
    /// </summary>
    public static string BuildTrainingContract(Student student, PermitType permit, SchoolInfo school, string outputDirectory, string culture, bool includeFinance)
    {
        var isArabic = IsArabic(culture);
        return Build(outputDirectory, $"contrat-{FileKey(student)}.pdf", school, Label("CONTRAT DE FORMATION", "عقد التكوين", isArabic), isArabic, column =>
        {
            Section(column, Label("L'établissement", "المؤسسة", isArabic), isArabic);
            // In French, the address joins both address lines with ", " even when the second is
            // empty; in Arabic it is the Arabic address, with line one as fallback.
            Fields(column, isArabic,
                (Label("Raison sociale", "الاسم", isArabic), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name),
                (Label("Adresse", "العنوان", isArabic), isArabic ? OrFallback(school.AddressAr, school.AddressLine1) : $"{school.AddressLine1}, {school.AddressLine2}"),
                (Label("Agrément", "رقم الاعتماد", isArabic), school.AgreementNumber),
                (Label("Téléphone", "الهاتف", isArabic), school.Phone),
                (Label("Représenté par", "يمثلها", isArabic), school.Director));
            Section(column, Label("Le candidat", "المترشح", isArabic), isArabic);
            Identity(column, student, isArabic);

            // The registration date is the contract start. The end is
            // start.AddMonths(TrainingPeriodMonths), which clamps to month length: the 31st plus
            // one month lands on the last day of a shorter following month.
            var start = student.RegistrationDate;
            // Articles are numbered as they are added, so the optional financial article moves
            // later ones: Engagements is article 4 without finance and 5 with it.
            var article = 0;
            Article(column, ++article, Label("Objet", "موضوع العقد", isArabic), isArabic
                ? $"يهدف هذا العقد إلى تكوين المترشح لاجتياز امتحان رخصة السياقة صنف {Embed(student.LicenseCategory, true)} ({Embed(PermitName(permit, true), true)})."
                : $"Le présent contrat a pour objet la formation du candidat à l'examen du permis de conduire de catégorie {student.LicenseCategory} ({PermitName(permit, false)}).", isArabic);
            Article(column, ++article, Label("Durée", "المدة", isArabic), isArabic
                ? $"يبدأ التكوين في {Ltr(FormatDate(start))} لمدة {Ltr(permit.TrainingPeriodMonths.ToString(FrCulture))} أشهر، أي إلى غاية {Ltr(FormatDate(start.AddMonths(permit.TrainingPeriodMonths)))}."
                : $"La formation débute le {FormatDate(start)} pour une durée de {permit.TrainingPeriodMonths} mois, soit jusqu'au {FormatDate(start.AddMonths(permit.TrainingPeriodMonths))}.", isArabic);
            // The circuit sentence is added only when the permit names a circuit.
            var circuit = string.IsNullOrWhiteSpace(permit.CircuitAddress)
                ? string.Empty
                : Label($" Les séances pratiques ont lieu sur le circuit : {permit.CircuitAddress}.", $" تجرى الحصص التطبيقية في المسلك: {Embed(permit.CircuitAddress, true)}.", isArabic);
            // The circuit sentence is already in the right language and starts with a space, so it
            // is appended after the hours sentence; an empty string adds nothing.
            Article(column, ++article, Label("Volume horaire", "الحجم الساعي", isArabic), (isArabic
                ? $"يشمل التكوين {Ltr(permit.CodeHoursRequired.ToString(FrCulture))} ساعة في قانون المرور و{Ltr(permit.DrivingHoursRequired.ToString(FrCulture))} ساعة في السياقة."
                : $"La formation comprend {permit.CodeHoursRequired} heures de code et {permit.DrivingHoursRequired} heures de conduite.") + circuit, isArabic);
            if (includeFinance)
            {
                // This article's text is only an introduction; the figures follow as a separate
                // Fields table from Finance.
                Article(column, ++article, Label("Conditions financières", "الشروط المالية", isArabic), Label(
                    "Le prix de la formation et les paiements reçus à la date du contrat sont les suivants :",
                    "ثمن التكوين والمبالغ المدفوعة عند تاريخ العقد كما يلي:", isArabic), isArabic);
                Finance(column, student, isArabic);
            }
            Article(column, ++article, Label("Engagements", "الالتزامات", isArabic), Label(
                "Le candidat s'engage à suivre assidûment les séances programmées et à respecter le règlement intérieur. L'établissement s'engage à dispenser la formation prévue par la réglementation en vigueur.",
                "يلتزم المترشح بحضور الحصص المبرمجة واحترام النظام الداخلي، وتلتزم المؤسسة بتقديم التكوين وفق التنظيم المعمول به.", isArabic), isArabic);
            // The contract passes the student, so the page gets both the candidate's box and the
            // director's box.
            Signatures(column, school, student, isArabic);
        });
    }

    /// <summary>
    /// Summons the candidate to the exam: type, date and time, centre and wilaya.
    /// </summary>
    public static string BuildExamConvocation(Exam exam, Student student, SchoolInfo school, string outputDirectory, string culture)
    {
        var isArabic = IsArabic(culture);
        // The exam date is added to the file name, so one candidate gets one file per exam day;
        // two exams on the same day share the path.
        return Build(outputDirectory, $"convocation-{FileKey(student)}-{exam.ScheduledAt:yyyy-MM-dd}.pdf", school, Label("CONVOCATION À L'EXAMEN", "استدعاء لاجتياز الامتحان", isArabic), isArabic, column =>
        {
            // Date and time are two rows taken from the same ScheduledAt, formatted dd/MM/yyyy and
            // HH:mm with fr-FR.
            Fields(column, isArabic,
                (Label("N° de convocation", "رقم الاستدعاء", isArabic), OrDash(exam.ConvocationNumber)),
                (Label("Candidat", "المترشح", isArabic), student.FullName),
                (Label("N° de dossier", "رقم الملف", isArabic), student.RegistrationNumber),
                (Label("Catégorie", "الصنف", isArabic), student.LicenseCategory),
                (Label("Épreuve", "نوع الامتحان", isArabic), exam.Type),
                (Label("Date", "التاريخ", isArabic), FormatDate(exam.ScheduledAt)),
                (Label("Heure", "الساعة", isArabic), exam.ScheduledAt.ToString("HH:mm", FrCulture)),
                (Label("Centre d'examen", "مركز الامتحان", isArabic), OrDash(exam.Center)),
                // As on the daily agenda, the wilaya is localized with the raw culture string.
                (Label("Wilaya", "الولاية", isArabic), OrDash(AlgeriaGeoData.Localize(exam.Wilaya, culture))));
            Paragraph(column, Label(
                "Le candidat est prié de se présenter au centre d'examen trente minutes avant l'heure indiquée, muni de sa pièce d'identité et de la présente convocation.",
                "يرجى من المترشح الحضور إلى مركز الامتحان قبل الموعد المحدد بثلاثين دقيقة، مصحوبا ببطاقة التعريف وهذا الاستدعاء.", isArabic), isArabic);
            // Exam notes print as a plain paragraph with no heading, and only when they are not
            // blank.
            if (!string.IsNullOrWhiteSpace(exam.Notes))
            {
                Paragraph(column, exam.Notes, isArabic);
            }
            Signatures(column, school, null, isArabic);
        });
    }

    /// <summary>
    /// One A4 page set with the school header, the title and the body, run over as many pages as
    /// the body needs; every page has the footer.
    /// </summary>
    private static string Build(string outputDirectory, string fileName, SchoolInfo school, string title, bool isArabic, Action<ColumnDescriptor> body)
    {
        // Done on every export, so a deleted output folder is recreated before the PDF is written.
        Directory.CreateDirectory(outputDirectory);
        RegisterFonts();
        // QuestPDF refuses to generate documents until a license type is set.
        QuestPDF.Settings.License = LicenseType.Community;
        // fileName is combined as given; the builders make it from a fixed prefix and FileKey.
        var path = Path.Combine(outputDirectory, fileName);

        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                // Margins are 42 points, wider than the 36 used by the financial report.
                page.Margin(42);
                page.DefaultTextStyle(x => x.FontFamily("Cairo").FontSize(9.5f).FontColor(Colors.Grey.Darken4));
                page.Content().Column(column =>
                {
                    column.Spacing(10);
                    // The header is the first item of the content column, so it appears once at
                    // the start rather than on every page, unlike the footer.
                    column.Item().Element(c => Header(c, school, title, isArabic));
                    // The builder's callback runs here, inside QuestPDF's composition, and appends
                    // its items after the header.
                    body(column);
                });
                // The time stamp is taken when the document is composed, so re-exporting the same
                // file changes only this footer and the signature date.
                page.Footer().AlignCenter().Text($"{school.Name} - {AlgeriaBusinessTime.LocalNow:dd/MM/yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(path);

        return path;
    }

    /// <summary>
    /// Besides the school name and subtitle, this header shows the address, phone and agreement
    /// number, and it centres the document title under the school block above a rule.
    /// </summary>
    private static void Header(IContainer container, SchoolInfo school, string title, bool isArabic)
    {
        container.BorderBottom(1).BorderColor(Colors.Blue.Darken3).PaddingBottom(10).Column(column =>
        {
            column.Spacing(8);
            column.Item().Row(row =>
            {
                // A blank or missing logo file drops the logo and its 14-point gap instead of
                // failing the export.
                if (!string.IsNullOrWhiteSpace(school.LogoPath) && File.Exists(school.LogoPath))
                {
                    row.ConstantItem(58).Height(52).Image(school.LogoPath).FitArea();
                    row.ConstantItem(14);
                }
                row.RelativeItem().Column(left =>
                {
                    left.Spacing(2);
                    TextLine(left.Item(), isArabic ? OrFallback(school.NameAr, school.Name) : school.Name, isArabic, 15, Colors.Blue.Darken4, bold: true);
                    TextLine(left.Item(), isArabic ? OrFallback(school.SubTitleAr, school.SubTitle) : school.SubTitle, isArabic, 8, Colors.Grey.Darken1);
                    // In Arabic this is the Arabic address, with address line one as fallback; in
                    // French the two lines are joined with ", ".
                    TextLine(left.Item(), isArabic ? OrFallback(school.AddressAr, school.AddressLine1) : $"{school.AddressLine1}, {school.AddressLine2}", isArabic, 8, Colors.Grey.Darken1);
                    // Phone and agreement always run left-to-right so the digits keep their order.
                    TextLine(left.Item(), $"Tel: {school.Phone} - Agrément: {school.AgreementNumber}", false, 8, Colors.Grey.Darken2);
                });
            });
            // The title is set centred in both languages.
            TextLine(column.Item().AlignCenter(), title, isArabic, 16, Colors.Blue.Darken4, bold: true);
        });
    }

    private static void Identity(ColumnDescriptor column, Student student, bool isArabic)
    {
        // A missing birth date prints "-" before the birth place. The address joins only the
        // non-blank parts, so a blank commune gives "address, wilaya" and all three blank fall to
        // OrDash.
        Fields(column, isArabic,
            (Label("Nom et prénom", "الاسم واللقب", isArabic), student.FullName),
            (Label("N° de dossier", "رقم الملف", isArabic), student.RegistrationNumber),
            (Label("Date et lieu de naissance", "تاريخ ومكان الميلاد", isArabic), $"{Embed(student.BirthDate is { } birth ? FormatDate(birth) : "-", isArabic)} - {OrDash(student.BirthPlace)}"),
            (Label("N° d'identité", "رقم التعريف", isArabic), OrDash(student.NationalIdNumber)),
            (Label("Adresse", "العنوان", isArabic), OrDash(string.Join(", ", new[] { student.Address, student.Commune, student.Wilaya }.Where(p => !string.IsNullOrWhiteSpace(p))))),
            (Label("Téléphone", "الهاتف", isArabic), OrDash(student.Phone)),
            (Label("Date d'inscription", "تاريخ التسجيل", isArabic), FormatDate(student.RegistrationDate)));
    }

    private static void Finance(ColumnDescriptor column, Student student, bool isArabic)
    {
        // Amounts print as the Student holds them; nothing is recomputed here, so the final and
        // remaining figures need not add up to the others.
        Fields(column, isArabic,
            (Label("Prix de base", "السعر الأساسي", isArabic), Money(student.BasePrice)),
            (Label("Réduction", "التخفيض", isArabic), Money(student.ReductionAmount)),
            (Label("Prix final", "السعر النهائي", isArabic), Money(student.FinalPrice)),
            (Label("Montant payé", "المبلغ المدفوع", isArabic), Money(student.PaidAmount)),
            (Label("Reste à payer", "المبلغ المتبقي", isArabic), Money(student.RemainingAmount)),
            (Label("Statut de paiement", "حالة الدفع", isArabic), student.PaymentStatus));
    }

    /// <summary>
    /// Label and value pairs, one a row. In Arabic the label column is on the right, so each row
    /// starts with its value.
    /// </summary>
    private static void Fields(ColumnDescriptor column, bool isArabic, params (string Label, string Value)[] fields)
    {
        column.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Column order follows the language: Arabic defines the wide value column first
                // and then the 150-point label column, French the reverse.
                if (isArabic)
                {
                    columns.RelativeColumn();
                }
                columns.ConstantColumn(150);
                if (!isArabic)
                {
                    columns.RelativeColumn();
                }
            });
            // Cells fill the two columns in order, so each pair must add exactly two cells; the
            // value-then-label order in Arabic matches the columns defined above.
            foreach (var (label, value) in fields)
            {
                if (isArabic)
                {
                    Cell(table, value, isArabic, bold: true);
                }
                Cell(table, label, isArabic, bold: false);
                if (!isArabic)
                {
                    Cell(table, value, isArabic, bold: true);
                }
            }
        });
    }

    private static void Cell(TableDescriptor table, string text, bool isArabic, bool bold)
    {
        // Bold cells are values and print darker; labels print in lighter grey.
        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(6)
            .Element(c => TextLine(c, text, isArabic, 9, bold ? Colors.Grey.Darken4 : Colors.Grey.Darken1, bold));
    }

    private static void Section(ColumnDescriptor column, string title, bool isArabic)
    {
        // Unlike the financial report's Section, this one adds 6 points of space above the
        // heading.
        column.Item().PaddingTop(6).BorderBottom(0.7f).BorderColor(Colors.Grey.Lighten2).PaddingBottom(4)
            .Element(c => TextLine(c, isArabic ? title : title.ToUpperInvariant(), isArabic, 10, Colors.Blue.Darken4, bold: true));
    }

    private static void Article(ColumnDescriptor column, int number, string title, string text, bool isArabic)
    {
        // French headings read "Article 3 - Title". Arabic ones put the fr-FR number through Ltr
        // after the Arabic word, then a colon and the title.
        TextLine(column.Item().PaddingTop(4), isArabic ? $"المادة {Ltr(number.ToString(FrCulture))}: {title}" : $"Article {number} - {title}", isArabic, 10, Colors.Blue.Darken4, bold: true);
        Paragraph(column, text, isArabic);
    }

    private static void Paragraph(ColumnDescriptor column, string text, bool isArabic)
    {
        // Every paragraph prints at 10 points, a step above the page default of 9.5.
        TextLine(column.Item(), text, isArabic, 10, Colors.Grey.Darken4);
    }

    /// <summary>
    /// The place and date line, then the signature boxes: the candidate's (when given) and the
    /// director's.
    /// </summary>
    private static void Signatures(ColumnDescriptor column, SchoolInfo school, Student? student, bool isArabic)
    {
        // This is the business date at export, not the registration or exam date.
        var today = FormatDate(AlgeriaBusinessTime.Today);
        // The place-and-date line is set on the right in both languages through alignRight.
        TextLine(column.Item().PaddingTop(10), isArabic ? $"حرر في {Ltr(today)}" : $"Fait le {today}", isArabic, 10, Colors.Grey.Darken4, alignRight: true);
        // The row always has two slots: the candidate's box and a 40-point gap, or an empty
        // RelativeItem. Either way the director's box stays on the right half.
        column.Item().PaddingTop(8).Row(row =>
        {
            if (student is not null)
            {
                row.RelativeItem().Element(c => SignatureBox(c, Label("Le candidat", "المترشح", isArabic), student.FullName, isArabic));
                row.ConstantItem(40);
            }
            else
            {
                row.RelativeItem();
            }
            row.RelativeItem().Element(c => SignatureBox(c, Label("Le directeur", "المدير", isArabic), school.Director, isArabic));
        });
    }

    private static void SignatureBox(IContainer container, string role, string name, bool isArabic)
    {
        container.Column(column =>
        {
            column.Spacing(2);
            TextLine(column.Item().AlignCenter(), role, isArabic, 9, Colors.Grey.Darken1, bold: true);
            TextLine(column.Item().AlignCenter(), name, isArabic, 9, Colors.Grey.Darken4);
            // This leaves 60 points of blank space for the handwritten signature, above the line.
            column.Item().Height(60);
            column.Item().LineHorizontal(0.6f).LineColor(Colors.Grey.Lighten2);
        });
    }

    /// <summary>
    /// This is the shared text writer for both renderers. In French, alignRight only moves the text
    /// to the right; in Arabic mode every line is right-aligned.
    /// </summary>
    internal static void TextLine(IContainer container, string text, bool isArabic, float size, string color, bool bold = false, bool alignRight = false)
    {
        // In Arabic mode, text with Arabic letters runs right-to-left from the right; other text
        // is kept left-to-right (names, numbers, dates) and set on the right too.
        var styled = (isArabic && IsArabicText(text)
                ? container.ContentFromRightToLeft().AlignRight().Text(text)
                : isArabic || alignRight ? container.AlignRight().Text(text) : container.Text(text))
            .FontSize(size)
            .FontColor(color);
        // Bold is applied last, on the same text descriptor that already carries the size and
        // colour.
        if (bold)
        {
            styled.Bold();
        }
    }

    /// <summary>
    /// In Arabic, OrFallback is given the Arabic permit name first and the French one second, and
    /// the result goes through OrDash.
    /// </summary>
    private static string PermitName(PermitType permit, bool isArabic) =>
        OrDash(isArabic ? OrFallback(permit.DisplayNameAr, permit.DisplayName) : permit.DisplayName);

    private static string Received(bool received, bool isArabic) =>
        received ? Label("Reçu", "مستلمة", isArabic) : Label("Manquant", "ناقصة", isArabic);

    /// <summary>
    /// The registration number made safe for a file name, or the id when it is blank.
    /// </summary>
    private static string FileKey(Student student)
    {
        var key = SanitizeFileName(student.RegistrationNumber);
        // When sanitising leaves nothing, the numeric Id in invariant culture is used, so two
        // candidates with blank registration numbers still get distinct files.
        return string.IsNullOrWhiteSpace(key) ? student.Id.ToString(CultureInfo.InvariantCulture) : key;
    }

    /// <summary>
    /// This is an exact match on "ar" with case ignored; "ar-DZ", "fr" or null all give French.
    /// </summary>
    internal static bool IsArabic(string culture) => string.Equals(culture, "ar", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The fr-FR pattern is zero-padded and day-first, so the 5th of March prints 05/03 before the
    /// year.
    /// </summary>
    internal static string FormatDate(DateTime d) => d.ToString("dd/MM/yyyy", FrCulture);
    /// <summary>
    /// N0 in fr-FR prints no decimals and uses French digit grouping, so 45000 prints as "45 000
    /// DA".
    /// </summary>
    internal static string Money(decimal amount) => $"{amount.ToString("N0", FrCulture)} DA";
    /// <summary>
    /// French output, and Arabic text that already has Arabic letters, pass through unchanged; only
    /// Latin text and numbers in Arabic mode are wrapped.
    /// </summary>
    private static string Embed(string value, bool isArabic) => isArabic && !IsArabicText(value) ? Ltr(value) : value;
}
