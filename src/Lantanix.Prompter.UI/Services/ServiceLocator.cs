/*
 * Holds the application's DI service provider in a static field so that any code can resolve
 * services from it. Initialize must run before either getter; until then, both getters throw
 * InvalidOperationException.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Статичний локатор сервісів для доступу до DI контейнера
/// </summary>
public static class ServiceLocator
{
    private static IServiceProvider _serviceProvider;

    /// <summary>
    /// Ініціалізує сервіс-провайдер (викликається один раз при старті)
    /// </summary>
    /// <param name="serviceProvider">Сервіс-провайдер з DI контейнера</param>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        // A second call replaces the stored provider, and services resolved before that call are
        // not affected.
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>
    /// Отримує сервіс з DI контейнера
    /// </summary>
    /// <typeparam name="T">Тип сервісу</typeparam>
    /// <returns>Екземпляр сервісу або null якщо не знайдено</returns>
    public static T GetService<T>() where T : class
    {
        if (_serviceProvider == null)
            throw new InvalidOperationException("ServiceLocator not initialized. Call Initialize() first.");

        // Returns null when the type is not registered, so callers must check the result.
        return _serviceProvider.GetService<T>();
    }

    /// <summary>
    /// Отримує обов'язковий сервіс з DI контейнера (кидає виняток якщо не знайдено)
    /// </summary>
    /// <typeparam name="T">Тип сервісу</typeparam>
    /// <returns>Екземпляр сервісу</returns>
    /// <exception cref="InvalidOperationException">Якщо ServiceLocator не ініціалізовано або сервіс не знайдено</exception>
    public static T GetRequiredService<T>() where T : class
    {
        if (_serviceProvider == null)
            throw new InvalidOperationException("ServiceLocator not initialized. Call Initialize() first.");

        // When the type is not registered, the DI library throws InvalidOperationException instead
        // of returning null.
        return _serviceProvider.GetRequiredService<T>();
    }
}
