/*
 * Runs one move or copy of a selection into a destination folder and shows a separate progress
 * window that can cancel it. The plan is built on a worker thread. It is then executed with a
 * conflict callback that asks the user and caches apply-to-all answers for each kind of conflict.
 * Completed items become an undo history entry, the current path is remapped when a move carried
 * it away, and the view and sidebar are refreshed. Execution errors are reported with completed
 * and skipped counts, thrown exceptions get a message box, and the busy flag is always cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using ZenneDor.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StorageFileInfo = System.IO.FileInfo;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    // Одновременно выполняется только один перенос/копирование.
    private bool _transferInProgress;
    /// <summary>
    /// Returns true only when execution reports no error. Returns false at once, with no window and
    /// no side effects, when another transfer is running or sources is empty.
    /// </summary>
    private async Task<bool> TransferFilesAsync(string[] sources, string destination, bool move, bool uniqueCopyNames = false)
    {
        if (_transferInProgress || sources.Length == 0) return false;
        _transferInProgress = true;
        var total = System.Diagnostics.Stopwatch.StartNew();
        // The using declaration disposes the progress window on every exit path, including the
        // early returns and the catch branch.
        using var operationWindow = new FileOperationWindow(move, sources.Length);
        operationWindow.Activate();
        try
        {
            ShowOperationFeedback($"{(move ? "Перемещение" : "Копирование")}: {sources.Length}…", true);
            App.Log($"TRANSFER Begin Move={move} Count={sources.Length} Target={destination}");
            // План для больших папок тяжёлый, поэтому он строится в фоне, а не в UI‑потоке.
            var planTask = System.Threading.Tasks.Task.Run(() => FileTransfer.Plan(sources, destination, !move, uniqueCopyNames, allowConflicts: true));
            // Awaiting resumes on the UI thread, so StatusText can be set directly after the
            // background plan finishes.
            var plan = await planTask;
            StatusText.Text = $"{(move ? "Перемещение" : "Копирование")} объектов: {plan.Count}…";
            App.Log($"TRANSFER Plan ms={total.ElapsedMilliseconds} Count={plan.Count}");
            // Выбор «применить ко всем» запоминается по виду конфликта и больше не спрашивается.
            var choices = new Dictionary<(bool, bool), TransferConflictAction>();
            var result = await FileTransfer.ExecuteAsync(
                plan,
                move,
                new Progress<TransferProgress>(operationWindow.Report),
                operationWindow.Cancellation.Token,
                async item =>
                {
                    // The key is two flags, so at most four answers are remembered; for example, a
                    // file clash and a folder clash under the same root are asked about
                    // separately.
                    var key = (item.IsFolder, item.SameRoot);
                    if (choices.TryGetValue(key, out var known)) return known;
                    var pick = await ConflictAsync(item.Name, item.IsFolder, move, item.SameRoot);
                    // The choice is stored only when the user picks apply-to-all; otherwise the
                    // next clash of the same kind asks again.
                    if (pick.Apply) choices[key] = pick.Action;
                    return pick.Action;
                });
            // Sizes of every source and the destination are invalidated even when execution
            // stopped with an error, because part of the content may already have changed.
            MainViewModel.InvalidateFolderSizes(sources.Append(destination).ToArray());
            App.Log($"TRANSFER Files ms={total.ElapsedMilliseconds} Completed={result.Completed.Count} Error={result.Error}");
            // История — снимок выполненной части.
            var undoItems = new List<FileUndoItem>();
            foreach (var item in result.Completed)
            {
                // Заместитель — не цель отмены: иначе undo после «Заменить» удалял бы и то, что пользователь выбрал.
                if (item.Replaced) continue;
                try
                {
                    // Данные для отката читаются только для копирования; у переноса их нет.
                    var recovery = move ? null : await Task.Run(() => FileOperationHistory.Fingerprint(item.Target));
                    undoItems.Add(new FileUndoItem(
                        item.Source,
                        item.Target,
                        item.IsFolder,
                        move ? FileUndoKind.Move : FileUndoKind.Created,
                        recovery));
                }
                catch (Exception ex)
                {
                    // Операция уже выполнена: ошибка чтения отката не превращает её в ложный FAIL.
                    App.Log($"history snapshot: {ex.Message}");
                }
            }
            // Record is called even when every completed item was a replacement or failed its
            // snapshot, so the entry may hold an empty list.
            _services.FileHistory.Record(move ? "перемещение" : "копирование", undoItems);
            // Текущий путь мог переехать вместе с перенесённой папкой — пересчитываем его.
            var pending = _vm.CurrentPath;
            if (move)
            {
                foreach (var item in result.Completed)
                {
                    // For example, with a current path of C:\A\B\C, moving C:\A\B to D:\X\B gives
                    // D:\X\B\C. The added backslash keeps a sibling such as C:\A\Bc from matching.
                    RemapRenamedPath(item.Source, item.Target);
                    if (pending.Equals(item.Source, StringComparison.OrdinalIgnoreCase)
                        || pending.StartsWith(item.Source + "\\", StringComparison.OrdinalIgnoreCase))
                        pending = item.Target + pending[item.Source.Length..];
                }
            }
            // Боковая панель перерисовывается только после переноса: у него источник пропадает.
            if (move)
            {
                _vm.RefreshSidebar();
                RebuildWorkLocations();
            }
            // Список у прежнего пути сбрасываем навигацией; у того же — отдельное обновление, иначе Copy в текущую
            // папку не отражалось до F5.
            if (pending != _vm.CurrentPath) _vm.NavigateTo(pending, pushHistory: false);
            else if (_vm.IsPlainFolder) await _vm.RefreshFolderAsync();
            else _vm.Reload();
            // A different pending path triggers navigation, and the same path gets an in-place
            // refresh, so a copy into the current folder shows up immediately.
            App.Log($"TRANSFER View ms={total.ElapsedMilliseconds}");
            StatusText.Text = $"{(move ? "Перемещено" : "Скопировано")}: {result.Completed.Count} · Пропущено: {result.Skipped}";
            // On error the short feedback drops the skipped count, while the full details follow
            // in the dialog. Either way the operation has ended, so the message is not busy.
            ShowOperationFeedback(result.Error is null ? StatusText.Text : $"Завершено: {result.Completed.Count} · Ошибка", false);
            if (result.Error is not null)
                await ShowTransferErrorAsync($"Завершено объектов: {result.Completed.Count}. Пропущено: {result.Skipped}.\n{result.Error}\nПри прерванном переносе папки проверьте исходную папку и папку назначения.");
            return result.Error is null;
        }
        catch (Exception ex)
        {
            // This branch handles exceptions from planning, execution or refresh. Sizes are
            // invalidated here too, since some items may already have been moved or copied.
            MainViewModel.InvalidateFolderSizes(sources.Append(destination).ToArray());
            ShowOperationFeedback("Операция не завершена", false);
            await ShowTransferErrorAsync(ex.Message);
            return false;
        }
        finally
        {
            // Clearing the flag in finally means a thrown error never leaves later transfers
            // permanently refused.
            _transferInProgress = false;
        }
    }
}
