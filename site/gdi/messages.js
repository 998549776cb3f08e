// The messages that the annotation and editing pages show through tsMessage(code, a, b).
function tsMessage(code, a, b) {
    var messages = {
        1013: "The annotations could not be saved.",
        1014: "The annotation file " + a + " could not be written.",
        1019: "The edited document has been saved.",
        1021: "The redactions have been burnt into the document.",
        2001: "The annotations have been saved."
    };
    alert(messages[code] || ("Message " + code + " " + a + " " + b));
}
