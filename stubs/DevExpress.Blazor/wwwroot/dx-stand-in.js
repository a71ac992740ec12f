// Script of the DevExpress Blazor stand-in components (not DevExpress code): DxUpload's file input (sends the
// picked files in chunks, with the user's cookies) with its external select button and drop zone, and tells
// DxLayoutBreakpoint when a media query matches.
export function attachUpload(input, dotnet, buttonSelector, zoneSelector, dragOverClass) {
    input._dxsiDotnet = dotnet;
    if (!input._dxsiBound) {
        input._dxsiBound = true;
        input._dxsiUploads = new Map();
        input.addEventListener('change', async () => {
            const files = Array.from(input.files);
            const start = await input._dxsiDotnet.invokeMethodAsync('OnFilesSelected', files.map(f => ({ name: f.name, size: f.size, type: f.type })));
            start.guids.forEach((guid, i) => guid && upload(input, files[i], guid, start.url, start.chunkSize));
        });
    }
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

// One POST multipart/form-data per chunk: file part "myFile" and field "chunkMetadata"; a redirect (to sign in) fails.
async function upload(input, file, guid, url, chunkSize) {
    const abort = new AbortController();
    input._dxsiUploads.set(guid, abort);
    const total = Math.max(1, Math.ceil(file.size / chunkSize));
    let ended = [false, null, 0];
    try {
        for (let index = 0; index < total; index++) {
            const form = new FormData();
            form.append('myFile', file.slice(index * chunkSize, (index + 1) * chunkSize), file.name);
            form.append('chunkMetadata', JSON.stringify({ FileGuid: guid, FileName: file.name, Index: index, TotalCount: total, FileSize: file.size }));
            const response = await fetch(url, { method: 'POST', body: form, credentials: 'same-origin', redirect: 'manual', signal: abort.signal });
            if (!response.ok) {
                ended = [false, response.type === 'opaqueredirect' ? 'Redirected' : `${response.status} ${response.statusText}`.trim(), response.status];
                break;
            }
            await input._dxsiDotnet.invokeMethodAsync('OnUploadProgress', guid, Math.floor((index + 1) * 100 / total));
        }
    } catch (e) {
        ended = abort.signal.aborted ? [true, null, 0] : [false, e.message || String(e), 0];
    }
    input._dxsiUploads.delete(guid);
    input._dxsiDotnet.invokeMethodAsync('OnUploadEnded', guid, ...ended).catch(() => { });
}

export function abortUpload(input, guid) {
    input._dxsiUploads?.get(guid)?.abort();
}

export function watchMedia(dotnet, query) {
    const media = window.matchMedia(query);
    const notify = () => dotnet.invokeMethodAsync('OnMediaChanged', media.matches);
    media.addEventListener('change', notify);
    notify();
    return { dispose: () => media.removeEventListener('change', notify) };
}
