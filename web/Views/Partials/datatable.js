// Fills the page's table from the JSON branch of the page's own URL, asked as DataTables asks: one column for each
// heading's data-field, in the order of the route's column numbers; rows are written as text. The search box asks again.
(function () {
    var table = document.querySelector("table"), draw = 0;
    var fields = Array.prototype.map.call(table.querySelectorAll("th"), function (th) { return th.getAttribute("data-field"); });
    var rows = table.appendChild(document.createElement("tbody"));
    var search = table.parentNode.insertBefore(document.createElement("input"), table);
    search.type = "search";
    search.placeholder = "Search";
    function load() {
        var query = new URLSearchParams(location.search);
        query.set("draw", ++draw);
        query.set("start", 0);
        query.set("length", 2147483647);
        query.set("search[value]", search.value);
        query.set("order[0][column]", 0);
        query.set("order[0][dir]", "asc");
        fields.forEach(function (field, i) { query.set("columns[" + i + "][data]", field); });
        fetch(location.pathname + "?" + query, { headers: { Accept: "application/json" } })
            .then(function (response) { return response.json(); })
            .then(function (json) {
                if (json.draw != draw) return;
                rows.textContent = "";
                json.data.forEach(function (item) {
                    var row = rows.insertRow();
                    fields.forEach(function (field) { row.insertCell().textContent = item[field] == null ? "" : item[field]; });
                });
            });
    }
    search.addEventListener("input", load);
    load();
})();
