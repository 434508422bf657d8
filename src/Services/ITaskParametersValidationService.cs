using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using System;
using System.Collections.Generic;

namespace Agent.Plugins.WinInfo.Services
{
    /// <summary>
    /// Service for validating task parameters.
    /// </summary>
    public interface ITaskParametersValidationService
    {
        /// <summary>
        /// Validates if task parameters are correctly converted to specified type.
        /// </summary>
        /// <param name="taskParameters"><see cref="TaskParameters"/> for validation.</param>
        /// <param name="variables">Variables.</param>
        /// <exception cref="ArgumentException">.</exception>
        public void ValidateConvertaionToTaskParameters(TaskParameters taskParameters, IDictionary<string, object> variables);

        /// <summary>
        /// Validates <see cref="WmiConfig"/>.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public void ValidateWmiConfig(WmiConfig config);

        /// <summary>
        /// Validates <see cref="ScrapeConfigWithCategories"/>.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public void ValidateScrapeConfig(ScrapeConfigWithCategories config);
    }
}
