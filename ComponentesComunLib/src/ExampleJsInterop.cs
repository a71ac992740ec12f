using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;

// This class provides an example of how JavaScript functionality can be wrapped
// in a .NET class for easy consumption. The associated JavaScript module is
// loaded on demand when first needed.
//
// This class can be registered as scoped DI service and then injected into Blazor
// components for use.

namespace ComponentesComunLib;
public class ExampleJsInterop : IAsyncDisposable
{
    /// <summary>
    /// Lazy defers the module import until the first call, and every later call awaits the same
    /// task, so the script is imported at most once per instance.
    /// </summary>
    private readonly Lazy<Task<IJSObjectReference>> moduleTask;

    public ExampleJsInterop(IJSRuntime jsRuntime)
    {
        moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/ComponentesComunLib/exampleJsInterop.js").AsTask());
    }

    public async ValueTask<string> Prompt(string message)
    {
        var module = await moduleTask.Value;
        return await module.InvokeAsync<string>("showPrompt", message);
    }

    public async ValueTask DisposeAsync()
    {
        // Checking IsValueCreated first keeps dispose from triggering an import that never
        // happened.
        if (moduleTask.IsValueCreated)
        {
            var module = await moduleTask.Value;
            await module.DisposeAsync();
        }
    }
}
