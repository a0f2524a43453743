/*
 * Names the selectable tools: plain mouse, drawing shapes, text, selection, eraser, capture, OCR
 * and emoji.
 */
namespace IxsaZo;

public enum Tool
{
    Mouse,
    Pen,
    Highlighter,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Text,
    Select,
    Eraser,
    Capture,
    Ocr,
    Emoji,
}
