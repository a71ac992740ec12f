// Funciones que la aplicación llama desde .NET (IJSRuntime).
window.JSInterops = {
    // La dirección del navegador tal como la ve el servidor: la responde el endpoint /Ping.
    GetIPAddress: async function (pingPath) {
        const response = await fetch(pingPath, { cache: "no-store" });
        return (await response.text()).trim();
    }
};
