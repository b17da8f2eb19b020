namespace CyviVia.Core.SystemUtils
{
    // Выходной DTO резолвера: одна структура вместо нескольких out-параметров.
    // ⟨TargetDir⟩   — полный путь назначения в ФС удалённого хоста.
    // ⟨DisplayLabel⟩ — человекочитаемый ярлык для отображения;
    //                по умолчанию пустой.
    // ⟨TargetKind⟩  — тип сопоставленной цели в виде строки; по умолчанию "fallback".
    public sealed class ResolvedDropTargetInfo
    {
        // Полный путь назначения в ФС удалённой машины.
        public string TargetDir { get; set; } = string.Empty;
        // Подпись для UI; по умолчанию пустая строка.
        public string DisplayLabel { get; set; } = string.Empty;
        // Тип сопоставленной цели; по умолчанию предполагаем fallback.
        public string TargetKind { get; set; } = "fallback";
    }
}
