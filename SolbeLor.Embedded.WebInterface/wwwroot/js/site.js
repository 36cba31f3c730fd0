// Functions the web interface calls through JS interop.

// Local date and time of the browser as ISO text without a zone, read as a DateTime.
function GetBrowserDate() {
    const now = new Date();
    return new Date(now.getTime() - now.getTimezoneOffset() * 60000).toISOString().slice(0, -1);
}

// Posts the login to /login as a form with the page's antiforgery token, so the password is not
// in the address.
function PostLoginForm(username, password, rememberMe) {
    const form = document.createElement("form");
    form.method = "post";
    form.action = "/login";
    const fields = {
        paramUsername: username, paramPassword: password, rememberMe: rememberMe,
        __RequestVerificationToken: document.querySelector("input[name=__RequestVerificationToken]").value
    };
    for (const [name, value] of Object.entries(fields)) {
        const input = document.createElement("input");
        input.type = "hidden";
        input.name = name;
        input.value = value;
        form.appendChild(input);
    }
    document.body.appendChild(form);
    form.submit();
}

// Unsaved settings: the browser asks before the page is left.
let settingsChanged = false;
window.addEventListener("beforeunload", event => {
    if (settingsChanged) {
        event.preventDefault();
        event.returnValue = "";
    }
});

function SomeSettingHasChanged() {
    settingsChanged = true;
}

function SettingsHasSaved() {
    settingsChanged = false;
}

// Downloads data (text, or bytes as Uint8Array) as a file.
function downloadBlob(blob, name) {
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = name;
    document.body.appendChild(link);
    link.click();
    link.remove();
    URL.revokeObjectURL(url);
}

function FileSave(data, name) {
    downloadBlob(new Blob([data], { type: typeof data === "string" ? "text/plain" : "application/octet-stream" }), name);
}

function DownloadZip(bytes, name) {
    downloadBlob(new Blob([bytes], { type: "application/zip" }), name);
}

// A zip as base64 text; an empty text means there was nothing to pack.
function FileSaveZip(base64, name) {
    if (!base64) {
        return;
    }
    const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    DownloadZip(bytes, name);
}

// The log viewer's output box.
function logBox() {
    return document.getElementById("logViewerSectionFileContentOutput");
}

function GetWindowHeight() {
    return logBox()?.scrollHeight ?? 0;
}

function GetScrollPosition() {
    return logBox()?.scrollTop ?? 0;
}

function ScrollToPosition(position) {
    const box = logBox();
    if (box) {
        box.scrollTop = position;
    }
}

function ScrollToBottom() {
    const box = logBox();
    if (box) {
        box.scrollTop = box.scrollHeight;
    }
}

// Reports the scrolling of element at most once per interval (ms): HandleOnScroll(is at the top).
function onThrottleScroll(element, dotNetReference, interval) {
    let waiting = false;
    element.addEventListener("scroll", () => {
        if (waiting) {
            return;
        }
        waiting = true;
        setTimeout(() => {
            waiting = false;
            dotNetReference.invokeMethodAsync("HandleOnScroll", element.scrollTop === 0);
        }, interval);
    });
}

function SetDashboardActiveNavItem() {
    document.querySelectorAll("#navMenuNavLinkList .nav-link").forEach(link => link.classList.remove("active"));
    document.getElementById("navMenuStatusNavLink")?.classList.add("active");
}

// Section anchors of the settings page (config#id).
function ScrollToElement(id) {
    document.getElementById(id)?.scrollIntoView();
}
