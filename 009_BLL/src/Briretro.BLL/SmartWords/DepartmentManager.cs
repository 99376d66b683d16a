/*
 * Asks for the configuration on each lookup and always returns a Department, so callers test Url
 * rather than the result for null.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Briretro.BLL.Managers;

namespace Briretro.BLL.SmartWords
{
    // The departments of the Meldevia configuration: /Config/Departments/Department[@Name, @Url]; an unknown one has no Url.
    public class DepartmentManager : IDepartmentManager
    {
        private readonly IConfigurationManager _configurationManager;

        public DepartmentManager(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        public Department GetDepartment(string name)
        {
            // Names match case-insensitively, and the first matching entry wins.
            var entry = _configurationManager.GetMeldeviaConfiguration(true).Root.Elements("Departments").Elements("Department")
                .FirstOrDefault(d => string.Equals((string)d.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
            // Name echoes the argument: asking for 'sales' when 'Sales' is configured returns Name
            // 'sales' with the Url of 'Sales'.
            return new Department { Name = name, Url = (string)entry?.Attribute("Url") };
        }
    }
}
