using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Пользователь программы и его права
    /// </summary>
    [Table("IPO_USERS")]
    public class IPO_USER : BaseEntity
    {
        [Required]
        public string Login { get; set; }
        /// <summary>Логин SQL Server</summary>
        public string ServerLogin { get; set; }
        public string FIO { get; set; }
        public string Department { get; set; }
        public int FocusDepISN { get; set; }
        public string FocusDepName { get; set; }
        public int? FocusDepYear { get; set; }
        /// <summary>Технолог (администратор)</summary>
        public bool IsTechnolog { get; set; }
        /// <summary>Подготовка дел и внутренних описей</summary>
        public bool RVOD { get; set; }
        /// <summary>Работа с ПСО</summary>
        public bool RPSO { get; set; }
        /// <summary>Передача в АИС</summary>
        public bool PAIS { get; set; }
        /// <summary>Обеспечение взаимодействия с веб-сервисом АИС</summary>
        public bool VAIS { get; set; }
        [Required]
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Отметка активности пользователя (с какого компьютера и когда)
    /// </summary>
    [Table("IPO_USER_ACTIVITIES")]
    public class IPO_USER_ACTIVITY : BaseEntity
    {
        [Required]
        public int UserId { get; set; }
        public string UserLogin { get; set; }
        public string Host { get; set; }
        [Required]
        public DateTime LastActivity { get; set; }
    }
}
