/*
 * Turns catalog models and a hardware profile into localized display text and picks a default
 * model. Every phrase passes through L10n.T, and numbers are formatted with L10n's culture. Best
 * narrows the catalog to ready multilingual models that cover the UI language and that
 * HardwareAdvisor rates at least Suitable. AdviceTitle marks only the id returned by Best as
 * recommended.
 */
using System;
using System.Linq;
using MixSpeech;

namespace MixVoice;

/// <summary>Human model wording, disk/hardware summary and the conservative default pick.</summary>
static class ModelPresentation
{
    internal static string Mode(CatalogModel m)
    {
        // Any mode other than the two streaming kinds gets the after-speech-ends label.
        switch (SpeechEngine.ModeFor(m))
        {
            case RecognitionMode.OnlineStreaming: return L10n.T("Текст во время речи");
            case RecognitionMode.Chunked: return L10n.T("Текст во время речи (по частям)");
            default: return L10n.T("Только после окончания");
        }
    }
    internal static System.Globalization.CultureInfo Culture { get { return L10n.Culture; } }
    internal static string Name(CatalogModel m)
    {
        // Known ids get friendly localized names; one id returns a fixed untranslated name, and
        // unknown ids fall back to the catalog's displayName.
        switch (m.id)
        {
            case "whisper-base-int8": return L10n.T("Лёгкая");
            case "parakeet-tdt-0.6b-v3-int8": return L10n.T("Сбалансированная");
            case "whisper-large-v3-turbo-int8": return L10n.T("Точная");
            case "gigaam-v2-int8": return L10n.T("Только русский");
            case "whisper-tiny-int8": return L10n.T("Самая лёгкая");
            case "whisper-small-int8": return "Whisper Small";
            case "whisper-large-v3-int8": return L10n.T("Полная точность");
            case "gigaam-v3-e2e-rnnt-int8": return L10n.T("Русский с пунктуацией");
            case "gigaam-v3-e2e-ctc-int8": return L10n.T("Быстрый русский");
            case "parakeet-ultra-int8": return L10n.T("Улучшенная многоязычная");
            case "nemotron-unified-int8": return L10n.T("Единая многоязычная");
            default: return m.displayName;
        }
    }
    internal static string Bytes(long bytes)
    {
        // Below 1 GiB the size shows whole megabytes, otherwise gigabytes with one decimal.
        // 524288000 becomes 500 MB and 1610612736 becomes 1.5 GB.
        if (bytes < 1024L * 1024 * 1024) { double mb = bytes / 1048576.0; return mb.ToString("F0", Culture) + " " + L10n.T("МБ"); }
        return (bytes / (1024.0 * 1024 * 1024)).ToString("F1", Culture) + " " + L10n.T("ГБ");
    }
    internal static string DownloadTime(CatalogModel m)
    {
        // A rough range at 1–4 MB/s, rather than a promise.
        double minutes = m.DiskBytes / 1048576.0 / 60.0;
        // Minutes is the time at 1 MiB/s, and dividing by 4 gives the 4 MiB/s end. A 600 MiB model
        // gives 10 minutes, shown as 3–10; both ends are at least 1.
        return string.Format(Culture, L10n.T("Примерно {0:0}–{1:0} мин при 1–4 МБ/с"), Math.Max(1, Math.Ceiling(minutes / 4)), Math.Max(1, Math.Ceiling(minutes)));
    }
    internal static string Computer(HardwareProfile h)
    {
        if (h == null) return L10n.T("Изучаем компьютер…");
        int cores = h.PhysicalCores;
        // Russian plural choice: counts ending in 1 except 11 take the first form, counts ending
        // in 2–4 except 12–14 take the second, and all others take the third. So 21 takes the
        // first, 4 the second, and 12 the third.
        string coreFormat = cores % 10 == 1 && cores % 100 != 11
            ? "{0} ядро"
            : cores % 10 >= 2 && cores % 10 <= 4 && !(cores % 100 >= 12 && cores % 100 <= 14)
                ? "{0} ядра"
                : "{0} ядер";
        // Other languages use only two keys, one for exactly 1 and one for every other count, and
        // their translations come from L10n.T.
        if (L10n.Lang != "ru") coreFormat = cores == 1 ? "{0} ядро" : "{0} ядер";
        // A zero or negative core count, memory size or free disk value is shown as a dash.
        string core = cores > 0 ? string.Format(Culture, L10n.T(coreFormat), cores) : "—";
        return string.Format(Culture, L10n.T("Ваш компьютер: {0}, {1} оперативной памяти, {2} свободно на диске"),
            core, h.TotalMemory > 0 ? Bytes(h.TotalMemory) : "—", h.FreeDisk > 0 ? Bytes(h.FreeDisk) : "—");
    }
    /// <summary>The preferred multilingual pick, but only when this machine estimates it at least feasible.</summary>
    internal static string Best(CatalogModel[] models, HardwareProfile h, MixSpeech.ModelInfo[] installed)
    {
        if (h == null) return null;
        string lang = L10n.Lang;
        // Tiny models are excluded. The installed flag passed to the advisor is true only for a
        // non-revoked installed entry with the same id.
        var candidates = models.Where(m => m.status == "ready" && m.languages.Length > 1 && m.languages.Contains(lang) && !m.id.Contains("tiny"))
            .Select(m => new { Model = m, Advice = HardwareAdvisor.Check(h, m, installed.Any(i => i.Id == m.id && !i.Revoked)) })
            .Where(x => x.Advice.Status == AdviceStatus.Recommended || x.Advice.Status == AdviceStatus.Suitable).ToArray();
        var recommended = candidates.Where(x => x.Advice.Status == AdviceStatus.Recommended).ToArray();
        // Recommended models are preferred. Among them parakeet ids come first and then
        // whisper-base; in the Suitable-only pool whisper-base comes first. OrderBy is stable, so
        // catalog order breaks ties, and an empty pool yields null.
        var pool = recommended.Length > 0 ? recommended : candidates;
        var pick = (recommended.Length > 0
            ? pool.OrderBy(x => x.Model.id.Contains("parakeet") ? 0 : x.Model.id == "whisper-base-int8" ? 1 : 2)
            : pool.OrderBy(x => x.Model.id == "whisper-base-int8" ? 0 : x.Model.id.Contains("parakeet") ? 1 : 2)).FirstOrDefault();
        return pick == null ? null : pick.Model.id;
    }
    internal static string AdviceTitle(CatalogModel m, ModelAdvice a, string best)
    {
        // Both Recommended and Suitable reach the last branch, where only the id chosen by Best is
        // titled as recommended.
        string title = a.Status == AdviceStatus.Incompatible ? "Несовместима"
            : a.Status == AdviceStatus.NotRecommended ? "Не рекомендуется"
            : a.Status == AdviceStatus.Unknown ? "Нет данных"
            : m.id == best ? "Рекомендуется" : "Подходит";
        // Single-language models are prefixed with their language, and Russian gets the localized
        // Russian-only label.
        string language = m.languages.Length == 1 ? (m.languages[0] == "ru" ? L10n.T("Только русский") : m.languages[0]) + " · " : "";
        return language + L10n.T(title);
    }
    internal static string Advice(CatalogModel m, ModelAdvice a, string best) { return AdviceTitle(m, a, best) + " · " + Theme.AdviceReason(a); }
    internal static string Attribution(CatalogModel m) { return m.attribution.Replace("ONNX conversion", L10n.T("Конвертация ONNX")); }
}
