// Replaces {0}, {1}, ... in a template with the arguments in that order.
function fmt(template, ...args) {
    return template.replace(/\{(\d+)\}/g, (match, index) => index < args.length ? String(args[index]) : match);
}

// Asks the user a yes-or-no question; resolves to true for yes.
function showConfirmModal(message) {
    return Promise.resolve(window.confirm(message));
}
