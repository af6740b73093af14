namespace WindowCapture.Models
{
    /// <summary>
    /// Вид студенческой работы. От него зависят проверка, введение и заключение, число
    /// источников, защита и имя файла при сдаче. Unknown — вид не выбран и не распознан.
    /// </summary>
    public enum WorkKind
    {
        Unknown = 0,
        /// <summary>Лабораторная или практическая работа.</summary>
        Lab,
        /// <summary>Отчёт по практике.</summary>
        Practice,
        /// <summary>Курсовая работа или проект.</summary>
        Course,
        /// <summary>Выпускная квалификационная работа.</summary>
        Thesis,
        /// <summary>Реферат или доклад.</summary>
        Essay,
        /// <summary>Отчёт вне этих видов; приходит только кодом от сервера или из свойства документа.</summary>
        Report
    }
}
