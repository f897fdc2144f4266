/*
 * Takes phone-captured document items that are ready and moves them through a single handoff and
 * OCR pass. It first selects the items, matches them to a candidate phone draft if one exists, and
 * checks that local OCR is available. It then checks the batch against the local application
 * receipt, stages each item locally, completes the handoff and reads the images through one of
 * several analysis paths. Throughout, it reports processing state back to the capture service and
 * updates the transfer activity panel. A re-entry flag and the draft's busy flags are held for the
 * whole run and are always reset in finally, which also releases staged captures.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using PribeVo.App.Controls;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Core.Security;
using PribeVo.Data;
using QRCoder;

namespace PribeVo.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns immediately while another capture run is open or when this window does not own the
    /// transfer session; a null captureId means the next routed batch rather than one specific
    /// transfer.
    /// </summary>
    private async Task HandleMobileDocumentCaptureAsync(ShellViewModel shell, string? captureId)
    {
        if (_isOpeningMobileDocumentCapture || !OwnsTransferSession(shell))
        {
            return;
        }

        var readyItems = captureId == null
            ? shell.MobileDocumentCaptureService.ReadyItemsForNextRoute
            : shell.MobileDocumentCaptureService.ReadyItemsForTransfer(captureId);
        if (readyItems.Count == 0)
        {
            // Nothing is ready yet, so this only asks the service to poll again; no flags have
            // been set, so no cleanup is needed.
            shell.MobileDocumentCaptureService.RefreshNow();
            return;
        }

        // A match means the items were requested from a candidate draft, so results go into that
        // draft and dialogs belong to its window.
        var phoneMap = _candidatePhoneRoutes.Find(readyItems.Select(item => item.Id));
        if (phoneMap != null && !CanReadCandidatePhoneDraft(phoneMap))
        {
            return;
        }

        Window owner = phoneMap is null ? this : phoneMap.Owner;
        // The OCR service is created only to check availability and is disposed straight away.
        using (var localIntelligence = new TesseractLocalOcrService())
        {
            if (!EnsureLocalOcrAvailable(shell.Language, localIntelligence, owner))
            {
                return;
            }
        }

        // Set only after every early return that comes before the try block, so finally is the
        // single place that clears it.
        _isOpeningMobileDocumentCapture = true;
        if (phoneMap != null)
        {
            phoneMap.Model.IsPhoneRequestBusy = true;
            phoneMap.Model.IsOcrBusy = true;
            phoneMap.Model.CommandDockMessage = shell.Language["TransferDownloading"];
        }
        _transferActivity?.IsExpanded = true;
        var stagedItems = new List<MobileDocumentCaptureStagedItem>();
        var batchComplete = false;
        try
        {
            shell.DemandOperation(AppOperation.Edit);
            var applicationBatch = shell.MobileDocumentCaptureService.CreateApplicationBatch(readyItems);
            var applicationState = await shell.MobileDocumentCaptureService
                .GetApplicationStateAsync(applicationBatch);
            // A conflict stops the run before anything is staged or handed off.
            if (applicationState == MobileDocumentCaptureApplicationState.Conflict)
            {
                throw new MobileDocumentCaptureException(
                    "application_receipt_conflict",
                    Localized(
                        shell.Language,
                        "تعارضت هذه الحزمة مع إيصال تطبيق محلي محفوظ. لم يتم تغيير أي بيانات.",
                        "Ce lot ne correspond pas à son reçu d’application local. Aucune donnée n’a été modifiée."));
            }

            foreach (var item in readyItems)
            {
                // Items are staged one at a time, and each is added to the list at once, so
                // finally releases whatever was staged even if a later item throws.
                stagedItems.Add(await shell.MobileDocumentCaptureService.StageAsync(item));
            }
            // Checked again after the awaits, because ownership or edit rights may have changed
            // meanwhile; returning here skips the handoff, while finally still releases the staged
            // files.
            if (!OwnsTransferSession(shell) || !shell.CanEditRecords)
            {
                return;
            }
            if (phoneMap != null && !IsActiveCandidatePhoneDraft(phoneMap.Owner, phoneMap.Model))
            {
                _transferActivity?.SetFailure(readyItems.Select(item => item.Id));
                return;
            }
            await shell.MobileDocumentCaptureService.CompleteBatchHandoffAsync(stagedItems);
            // From here on, a failure must also be reported to the service as Failed, which the
            // catch block does only when this is true.
            batchComplete = true;
            _transferActivity?.SetReading(readyItems.Select(item => item.Id), failed: false);
            await shell.MobileDocumentCaptureService.ReportProcessingStateAsync(
                readyItems,
                MobileDocumentCaptureProcessingState.Processing);
            // Applied means the receipt shows this batch was already applied, so it counts as
            // Completed without a new read. Otherwise it takes the draft path, the single-image
            // path, or the batch path; for example, three staged items with no draft send three
            // local paths to the batch processor.
            var processingState = applicationState switch
            {
                MobileDocumentCaptureApplicationState.Applied =>
                    MobileDocumentCaptureProcessingState.Completed,
                _ when phoneMap != null => await AnalyzePhoneDocumentsIntoCandidateDraftAsync(
                    shell,
                    phoneMap,
                    stagedItems),
                _ when stagedItems.Count == 1 =>
                    await AnalyzeCandidateDocumentImageAsync(
                        shell,
                        stagedItems[0].LocalPath,
                        CandidateDocumentImageSource.PhoneCapture,
                        applicationBatch),
                _ => await ProcessMobileDocumentCaptureBatchAsync(
                    stagedItems.Select(item => item.LocalPath).ToArray(),
                    shell,
                    CandidateDocumentImageSource.PhoneCapture,
                    applicationBatch)
            };
            await shell.MobileDocumentCaptureService
                .ReportProcessingStateAsync(readyItems, processingState);
            // A Failed result returned without an exception is shown to the user only while the
            // session is still owned.
            if (processingState != MobileDocumentCaptureProcessingState.Failed)
            {
                if (OwnsTransferSession(shell))
                {
                    _transferActivity?.Finish(readyItems.Select(item => item.Id));
                }
            }
            else if (OwnsTransferSession(shell))
            {
                _transferActivity?.SetReading(readyItems.Select(item => item.Id), failed: true);
                // Falls back to the main window when the draft window is no longer visible.
                ShowIntelligenceError(
                    shell.Language,
                    shell.Language["PhoneDocumentBatchReadFailed"],
                    owner.IsVisible ? owner : this);
            }
        }
        catch (Exception ex)
        {
            // Reporting failure is best effort; its own exception is swallowed so the original
            // error still reaches the user.
            try
            {
                if (batchComplete)
                {
                    await shell.MobileDocumentCaptureService.ReportProcessingStateAsync(
                        readyItems,
                        MobileDocumentCaptureProcessingState.Failed);
                }
            }
            catch
            {
            }
            // Once the session is lost, no failure UI is shown, but finally still runs.
            if (!OwnsTransferSession(shell))
            {
                return;
            }
            _transferActivity?.SetFailure(readyItems.Select(item => item.Id));
            if (phoneMap != null && IsActiveCandidatePhoneDraft(phoneMap.Owner, phoneMap.Model))
            {
                phoneMap.Model.FailOcrAnalysis(shell.Language["PhoneDocumentBatchReadFailed"]);
            }
            ShowIntelligenceError(
                shell.Language,
                string.Format(shell.Language["PhoneDocumentBatchRetryFormat"], ex.Message),
                owner.IsVisible ? owner : this);
        }
        finally
        {
            // The draft flags are cleared on every exit, whether or not the session is still
            // owned.
            if (phoneMap != null)
            {
                phoneMap.Model.IsOcrBusy = false;
                phoneMap.Model.IsPhoneRequestBusy = false;
            }
            if (OwnsTransferSession(shell))
            {
                _transferActivity?.EndReading(readyItems.Select(item => item.Id));
            }
            foreach (var item in stagedItems)
            {
                shell.MobileDocumentCaptureService.ReleaseLocalCapture(item);
            }
            _isOpeningMobileDocumentCapture = false;
            // Refreshes the action center count after staged captures have been released.
            shell.ActionCenter.PendingPhoneDocumentCount =
                shell.MobileDocumentCaptureService.PendingCount;
        }
    }
}
