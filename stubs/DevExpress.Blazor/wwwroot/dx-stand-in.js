// Script of the DevExpress Blazor stand-in components (not DevExpress code): wires an external select button
// and drop zone to DxUpload's file input, and tells DxLayoutBreakpoint when a media query matches.
export function attachUpload(input, buttonSelector, zoneSelector, dragOverClass) {
    const button = buttonSelector && document.querySelector(buttonSelector);
    if (button) {
        button._dxsiInput = input;
        if (!button._dxsiBound) {
            button._dxsiBound = true;
            button.addEventListener('click', e => { e.preventDefault(); button._dxsiInput.click(); });
        }
    }
    const zone = zoneSelector && document.querySelector(zoneSelector);
    if (zone) {
        zone._dxsiInput = input;
        if (!zone._dxsiBound) {
            zone._dxsiBound = true;
            const classes = (dragOverClass || '').split(' ').filter(c => c);
            zone.addEventListener('dragover', e => { e.preventDefault(); zone.classList.add(...classes); });
            zone.addEventListener('dragleave', () => zone.classList.remove(...classes));
            zone.addEventListener('drop', e => {
                e.preventDefault();
                zone.classList.remove(...classes);
                if (e.dataTransfer && e.dataTransfer.files.length) {
                    zone._dxsiInput.files = e.dataTransfer.files;
                    zone._dxsiInput.dispatchEvent(new Event('change', { bubbles: true }));
                }
            });
        }
    }
}

export function watchMedia(dotnet, query) {
    const media = window.matchMedia(query);
    const notify = () => dotnet.invokeMethodAsync('OnMediaChanged', media.matches);
    media.addEventListener('change', notify);
    notify();
    return { dispose: () => media.removeEventListener('change', notify) };
}
