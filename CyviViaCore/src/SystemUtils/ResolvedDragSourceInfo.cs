/*
 * Holds the result of resolving a drag source in settable properties, so a resolver fills only
 * what applies and the rest keep their initial values.
 */
using System.Collections.Generic;
using CyviVia.Core.Protocol;

namespace CyviVia.Core.SystemUtils
{
    // Выходной DTO resolver-а источника для drag-&-drop.
    //
    // Для файлового источника заполняются ⟨HasFiles⟩, ⟨Items⟩,
    // ⟨TotalBytes⟩ и ⟨SourceLabel⟩. Для нефайлового источника эти поля
    // остаются на дефолтных значениях.
    public sealed class ResolvedDragSourceInfo
    {
        // true, если источник — файлы/папки.
        public bool HasFiles { get; set; }
        /// <summary>
        /// Starts as an empty list, so a non-file source still gives an iterable collection, though
        /// the public setter can replace it with null.
        /// </summary>
        public List<DragSourceEntryDto> Items { get; set; } = new List<DragSourceEntryDto>();
        // Суммарный размер в байтах.
        public long TotalBytes { get; set; }
        // Человекочитаемое имя источника для отображения.
        public string SourceLabel { get; set; } = string.Empty;
    }
}
