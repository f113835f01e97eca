using System;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Interface for evaluating the supplied feature.
    /// </summary>
    public interface IFeatureEvaluator
    {
        /// <summary>
        /// Evaluator type
        /// </summary>
        /// <param name="providerValue">Provider value to evaluate</param>
        /// <param name="defaultValue">Default value to use, if available</param>
        /// <typeparam name="T">Type of value expected</typeparam>
        /// <returns>Value of the feature evaluation</returns>
        T Evaluate<T>(object providerValue, T defaultValue);
    }
}
