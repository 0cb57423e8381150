namespace ZenneDor.Preview;

/// <summary>
/// Итог загрузки превью: байты PNG и исходные размеры изображения.
/// <c>PageCount</c> — общее число страниц PDF/PPTX/TIFF; <c>null</c>, когда
/// документ одностраничный (или это не документ) — оверлей не показывается.
/// <c>FromCache</c> — взят ли результат из L2-кэша; true означает, что в кэше
/// уже лежит готовый (в т.ч. рамочный) PNG и повторное наложение не нужно.
/// </summary>
public sealed record ThumbnailResult(
    byte[] PngBytes,
    int Width,
    int Height,
    int? PageCount,
    bool FromCache);
