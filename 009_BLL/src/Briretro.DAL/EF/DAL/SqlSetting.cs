/*
 * A setting row keyed by its string Key, with a string value and a date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class SqlSetting
    {
        [Key]
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime Date { get; set; }
    }
}
