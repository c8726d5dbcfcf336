// The editor widget that BrabenorEditorDescriptor names: a content selector for library assets,
// browsing the repository given by its "repositoryKey" setting.
define([
    "dojo/_base/declare",
    "epi-cms/widget/ContentSelector"
], function (declare, ContentSelector) {
    return declare([ContentSelector], {
        repositoryKey: "brabenor",
        allowedTypes: ["brabenor.episerver.integration.models.brabenorasset"]
    });
});
