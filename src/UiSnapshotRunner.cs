/*
 * Renders one named screen of the main window, or a dialog shown over it, and saves it as a PNG,
 * using hard-coded result objects in place of real install or check results. Capture builds a
 * MainForm from the package at applicationRoot and shows it, then picks a branch by the screen
 * name. Each branch fills in the screen, pumps messages with Application.DoEvents, forces layout,
 * draws the shown control through SaveControl and closes it. BuildSkyrimPreviewResult turns the
 * screen name into a status plus the matching counts, files, warnings and settings checks. Dialogs
 * are shown owned by the main form and closed before it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace SolmeDor
{
    internal static class UiSnapshotRunner
    {
        internal static void Capture(string applicationRoot, string screen, string outputPath)
        {
            // The using declaration disposes the main form whenever Capture leaves, including when
            // one of the exceptions below is thrown.
            using var form = new MainForm(PackageContext.Load(applicationRoot), persistSettings: false);
            // Showing the form and then pumping messages lets it create its handle and handle its
            // first layout before any screen switch runs.
            form.Show();
            Application.DoEvents();
            // Most screen names are compared case-insensitively. The three path variants further
            // down use plain ==, so an upper-case path name still enters that branch but sets no
            // gameplay choice.
            if (screen.Equals("integrity-success", StringComparison.OrdinalIgnoreCase))
            {
                using var result = SolrotorDialog.BuildPreview("Целостность пакета",
                    "Проверка завершена успешно.\r\n\r\nАрхивов проверено: 87\r\nОтсутствующих или повреждённых частей не найдено.\r\nПакет сборки загружен полностью.",
                    "ЗАКРЫТЬ", 320);
                // The dialog, not the main form, is what gets drawn. It is shown, given a message
                // pump and laid out before SaveControl so that its sizes are final.
                result.Show(form);
                Application.DoEvents();
                result.PerformLayout();
                SaveControl(result, outputPath);
                // The dialog closes before its owner, and the last DoEvents lets the close
                // messages run before the using declarations dispose both windows.
                result.Close();
                form.Close();
                Application.DoEvents();
                return;
            }

            if (screen.Equals("install-cache-complete", StringComparison.OrdinalIgnoreCase))
            {
                // Only these fields feed BuildInstallationCompletionMessage. The cache size is
                // 48,665,842,527 bytes, just over 45 GiB, across 93 files.
                var result = new OperationResult
                {
                    Operation = "install",
                    Success = true,
                    DisposableCachePath = @"D:\Solrotor-Extended-3.0\cache",
                    DisposableCacheBytes = 48_665_842_527,
                    DisposableCacheFiles = 93,
                    UnusedVariantArchiveFiles = 38
                };
                using var completion = SolrotorDialog.BuildPreview("Solrotor Extended 3.1 установлена",
                    MainForm.BuildInstallationCompletionMessage(result), "ЗАКРЫТЬ", 430);
                completion.Show(form);
                Application.DoEvents();
                completion.PerformLayout();
                SaveControl(completion, outputPath);
                completion.Close();
                form.Close();
                Application.DoEvents();
                return;
            }

            // The button screen is excluded here because it shows the main window rather than a
            // dialog, and it is handled in the switch below.
            if (screen.StartsWith("skyrim-check-", StringComparison.OrdinalIgnoreCase)
                && !screen.Equals("skyrim-check-button", StringComparison.OrdinalIgnoreCase))
            {
                var preview = BuildSkyrimPreviewResult(screen);
                // Only a name containing "technical" turns on the technical flag of the details
                // view.
                bool technical = screen.Contains("technical", StringComparison.OrdinalIgnoreCase);
                // The two exact names ending in -yellow and -red get the gate view. Every other
                // name with this prefix gets the details view, for example one ending in -green,
                // -technical or -launch.
                using var skyrimResult = screen.Equals("skyrim-check-yellow", StringComparison.OrdinalIgnoreCase)
                    || screen.Equals("skyrim-check-red", StringComparison.OrdinalIgnoreCase)
                    ? SkyrimIntegrityDialog.BuildGatePreview(preview)
                    : SkyrimIntegrityDialog.BuildDetailsPreview(preview, technical);
                skyrimResult.Show(form);
                Application.DoEvents();
                skyrimResult.PerformLayout();
                SaveControl(skyrimResult, outputPath);
                skyrimResult.Close();
                form.Close();
                Application.DoEvents();
                return;
            }

            if (screen.StartsWith("path-", StringComparison.OrdinalIgnoreCase))
            {
                // The window is resized before the gameplay screen is shown, so that screen lays
                // out at 1560 by 1100.
                form.Size = new Size(1560, 1100);
                form.ShowGameplayForTest();
                // A path- name other than these three still shows the gameplay screen, but no
                // choice is set.
                if (screen == "path-vanilla")
                    form.SetGameplayForTest("vanilla", true);
                if (screen == "path-simonrim")
                    form.SetGameplayForTest("simonrim", true);
                if (screen == "path-hand-to-hand")
                    form.SetGameplayForTest("hand-to-hand", true);
                Application.DoEvents();
                form.PerformLayout();
                // Unlike the other branches, this one closes without a final DoEvents.
                SaveControl(form, outputPath);
                form.Close();
                return;
            }

            // Lower-casing lets the lowercase case labels match any casing. The configuration and
            // selections labels lead to the same screen.
            switch (screen.ToLowerInvariant())
            {
                case "landing":
                    form.ShowLandingForTest();
                    break;
                case "configuration":
                case "selections":
                    form.ShowSelectionsForTest();
                    break;
                case "selections-alternate":
                    form.ShowSelectionsForTest();
                    // A false return throws instead of saving an image that would still show the
                    // default start choice.
                    if (!form.SelectChoiceForTest("start-mode", "alternate-start"))
                        throw new InvalidOperationException("Не удалось выбрать альтернативный старт для UI snapshot.");
                    break;
                case "installed-actions":
                    form.ShowInstalledActionsForTest();
                    break;
                case "progress-demo":
                    form.ShowInstalledActionsForTest();
                    // PercentOverride 63 agrees with 63 of 100 processed bytes and with the
                    // percentage written in Stage.
                    form.ApplyProgressForTest(new InstallProgress
                    {
                        Stage = "Распаковка обновления и модов — 63%",
                        ProcessedBytes = 63,
                        TotalBytes = 100,
                        PercentOverride = 63
                    });
                    break;
                case "actions":
                    form.ShowActionsForTest();
                    break;
                case "skyrim-check-button":
                    form.ShowActionsForTest();
                    // This reuses the result builder with a name that contains none of the
                    // markers, so the button shows a Green result.
                    form.SetSkyrimIntegrityPreviewForTest(BuildSkyrimPreviewResult("skyrim-check-green"));
                    break;
                default:
                    // An unknown name throws before anything is drawn, and the using declaration
                    // still disposes the form.
                    throw new ArgumentException("Неизвестный экран для UI snapshot: " + screen, nameof(screen));
            }

            // This is the shared tail for every switch case: pump messages, lay out, draw the main
            // form, close it, then pump again for the close messages.
            Application.DoEvents();
            form.PerformLayout();
            SaveControl(form, outputPath);
            form.Close();
            Application.DoEvents();
        }

        /// <summary>
        /// Builds an integrity result from the screen name alone. Each status gets counts that fit
        /// it, and a name containing "launch" replaces the file-level findings with settings-level
        /// findings.
        /// </summary>
        private static SkyrimIntegrityResult BuildSkyrimPreviewResult(string screen)
        {
            // "red" wins over the others, and "yellow", "technical" or "launch" give Yellow. For
            // example, a name ending in -launch is Yellow, one ending in -red is Red, and one
            // ending in -green contains none of the markers and is Green.
            var status = screen.Contains("red", StringComparison.OrdinalIgnoreCase)
                ? SkyrimIntegrityStatus.Red
                : screen.Contains("yellow", StringComparison.OrdinalIgnoreCase)
                || screen.Contains("technical", StringComparison.OrdinalIgnoreCase)
                || screen.Contains("launch", StringComparison.OrdinalIgnoreCase)
                    ? SkyrimIntegrityStatus.Yellow : SkyrimIntegrityStatus.Green;
            var result = new SkyrimIntegrityResult
            {
                Status = status,
                GameRoot = @"D:\Steam\steamapps\common\Skyrim Special Edition",
                CheckedAt = DateTimeOffset.Now,
                ManifestId = "skyrim-ae-1.6.1170-russian-v1",
                ExpectedRuntimeVersion = "1.6.1170.0",
                DetectedRuntimeVersion = "1.6.1170.0",
                RuntimeMatches = true,
                CoreFilesTotal = 25,
                CoreFilesValid = status == SkyrimIntegrityStatus.Yellow ? 23 : 25,
                CreationClubTotal = 74,
                CreationClubValid = status == SkyrimIntegrityStatus.Green ? 74 : status == SkyrimIntegrityStatus.Red ? 4 : 73,
                CreationClubPresent = status == SkyrimIntegrityStatus.Red ? 4 : 74,
                AnniversaryEditionDetected = status != SkyrimIntegrityStatus.Red,
                ConfirmedSpecialEditionWithoutAnniversary = status == SkyrimIntegrityStatus.Red,
                MixedInstallationDetected = status == SkyrimIntegrityStatus.Yellow,
                ContentCatalogStatus = status == SkyrimIntegrityStatus.Yellow ? "Обнаружен несовместимый файл" : "Не обнаружен",
                Fingerprint = "71F61170A985D76157E6FB531638917D07EF0A73A8E9DB3C8B100C4245E0D633"
            };
            // All settings flags start out correct. Only the launch branch below turns them false.
            result.SettingsDiagnostics = new SkyrimSettingsDiagnosticsResult
            {
                DocumentsRoot = @"C:\Users\User\Documents\My Games\Skyrim Special Edition",
                SettingsCorrect = true,
                LocalizationCorrect = true,
                FontConfigurationCorrect = true,
                ResourceLoadingCorrect = true
            };
            // Every status gets this one runtime file entry, with expected and actual size and
            // hash equal, so it reads as "ok".
            result.Files.Add(new SkyrimCheckedFile
            {
                RelativePath = "SkyrimSE.exe",
                Category = "runtime",
                State = "ok",
                ExpectedSize = 37_157_144,
                ActualSize = 37_157_144,
                ExpectedSha256 = "C434208894F07F604B852F29B8EDC3A58C4DE63DE783373733E72B2B73F33BE9",
                ActualSha256 = "C434208894F07F604B852F29B8EDC3A58C4DE63DE783373733E72B2B73F33BE9",
                Message = "Корректен."
            });
            // The launch case runs instead of the status switch, not in addition to it. It keeps
            // status Yellow but puts back full core and CreationClub counts and clears the
            // mixed-install flag, so the warning state comes only from the settings diagnostics.
            if (screen.Contains("launch", StringComparison.OrdinalIgnoreCase))
            {
                result.CoreFilesValid = 25;
                result.CreationClubValid = 74;
                result.MixedInstallationDetected = false;
                result.ContentCatalogStatus = "Не обнаружен";
                result.SettingsDiagnostics.SettingsCorrect = false;
                result.SettingsDiagnostics.LocalizationCorrect = false;
                result.SettingsDiagnostics.FontConfigurationCorrect = false;
                result.SettingsDiagnostics.ResourceLoadingCorrect = false;
                result.SettingsDiagnostics.ExternalLaunchDetected = true;
                result.SettingsDiagnostics.RepairAvailable = true;
                // The external launch is stamped eight minutes before the capture time.
                result.SettingsDiagnostics.LastExternalLaunchUtc = DateTimeOffset.Now.AddMinutes(-8);
                result.SettingsDiagnostics.Evidence.Add("Клиент зарегистрировал новый процесс SkyrimSE.exe, который не был запущен Solrotor Client.");
                // The three failing checks match, one to one, the localization, font and
                // resource-loading flags set false just above.
                result.SettingsDiagnostics.Checks.Add(new SkyrimManagedSettingCheck
                {
                    File = "Skyrim.ini",
                    Section = "General",
                    Key = "sLanguage",
                    Category = "localization",
                    ExpectedValue = "RUSSIAN",
                    ActualValue = "ENGLISH",
                    Exists = true,
                    Matches = false
                });
                result.SettingsDiagnostics.Checks.Add(new SkyrimManagedSettingCheck
                {
                    File = "Skyrim.ini",
                    Section = "Fonts",
                    Key = "sFontConfigFile",
                    Category = "fonts",
                    ExpectedValue = "Interface\\FontConfig_ru.txt",
                    ActualValue = "Interface\\FontConfig.txt",
                    Exists = true,
                    Matches = false
                });
                result.SettingsDiagnostics.Checks.Add(new SkyrimManagedSettingCheck
                {
                    File = "Skyrim.ini",
                    Section = "Archive",
                    Key = "bInvalidateOlderFiles",
                    Category = "resources",
                    ExpectedValue = "1",
                    ActualValue = "0",
                    Exists = true,
                    Matches = false
                });
                result.Warnings.Add("Обнаружены изменённые критические настройки Skyrim.");
                result.Warnings.Add("Skyrim был запущен в обход Solrotor Extended Client.");
            }
            else switch (status)
            {
                case SkyrimIntegrityStatus.Yellow:
                    result.Warnings.Add("Основные файлы: 2 отличаются от ожидаемой конфигурации.");
                    result.Warnings.Add("Creation Club: корректны 73/74; один файл повреждён.");
                    result.Warnings.Add("Возможна смешанная установка после неполного обновления или отката.");
                    result.Files.Add(new SkyrimCheckedFile { RelativePath = @"Data\Update.esm", Category = "master", State = "mismatch", ExpectedSize = 18_874_041, ActualSize = 18_426_984, Message = "Размер отличается от baseline 1.6.1170." });
                    result.Files.Add(new SkyrimCheckedFile { RelativePath = "ContentCatalog.txt", Category = "content-catalog", State = "warning", ActualSize = 914, Message = "Обнаружен несовместимый файл." });
                    break;
                case SkyrimIntegrityStatus.Red:
                    result.Problems.Add("Обнаружена Skyrim Special Edition без необходимого полного Anniversary Edition / Creation Club content.");
                    result.Warnings.Add("Creation Club: обнаружены только 4 базовых материала из 74.");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Draws the control at its current Width and Height into a 32-bit premultiplied-alpha
        /// bitmap and writes it as PNG, whatever extension outputPath carries.
        /// </summary>
        private static void SaveControl(Control control, string outputPath)
        {
            using var bmp = new Bitmap(control.Width, control.Height, PixelFormat.Format32bppPArgb);
            control.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            var fullPath = Path.GetFullPath(outputPath);
            // The output folder is created first, so a path into a folder that does not exist yet
            // still works.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            bmp.Save(fullPath, ImageFormat.Png);
        }
    }
}
