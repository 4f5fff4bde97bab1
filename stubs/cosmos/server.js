// Stands in for Azure Cosmos DB (SQL API): serves @vercel/cosmosdb-server over HTTPS on loopback
// with the certificate and key named on the command line. A read feed with a partition key gives
// that partition's documents alone. The SDK asks the gateway for a query
// plan before a cross-partition query; that request is answered here with a plain plan (one range,
// no ORDER BY / aggregate rewriting), so the query itself runs on the server as sent, except that a
// trailing OFFSET n LIMIT m is handed to the SDK.
// Usage: node server.js <cert.pem> <key.pem> <port>
const fs = require("fs");

// The package's read feed of a collection's documents answers them all; Cosmos DB gives only the
// documents of the partition key the request carries. The package's handler is swapped, before the
// package loads its routes, for one that runs such a feed as a query on the collection's own
// partition-key path.
const readFeed = require("@vercel/cosmosdb-server/lib/handler/read-documents");
const readItems = require("@vercel/cosmosdb-server/lib/handler/_read-items").default;
const readAll = readFeed.default;
readFeed.default = (account, req, res, params) => {
    const key = req.headers["x-ms-documentdb-partitionkey"];
    const collection = account.database(params.dbId).collection(params.collId);
    const { paths } = (collection.read() || {}).partitionKey || {};
    if (!key || !paths) {
        return readAll(account, req, res, params);
    }
    const field = paths[0].split("/").slice(1).map(name => `[${JSON.stringify(name)}]`).join("");
    const query = { query: `SELECT * FROM c WHERE c${field} = @key`, parameters: [{ name: "@key", value: JSON.parse(key)[0] }] };
    return readItems(req, res, "Documents", options => collection.documents.query(query, options));
};
const { createHttpsServer } = require("@vercel/cosmosdb-server");

const [cert, key, port] = process.argv.slice(2);
const server = createHttpsServer({ cert: fs.readFileSync(cert), key: fs.readFileSync(key) });
const [handle] = server.listeners("request");
server.removeAllListeners("request");
server.on("request", (req, res) => {
    if (String(req.headers["x-ms-cosmos-is-query-plan-request"]).toLowerCase() !== "true") {
        return handle(req, res);
    }
    let text = "";
    req.on("data", chunk => { text += chunk; });
    req.on("end", () => {
        // The server's parser has no OFFSET ... LIMIT: as Cosmos DB does, the plan gives them to
        // the SDK, which skips and takes on the results of the query sent without them.
        const query = JSON.parse(text).query;
        const paging = /\s+OFFSET\s+(\d+)\s+LIMIT\s+(\d+)\s*$/i.exec(query);
        res.setHeader("content-type", "application/json");
        res.end(JSON.stringify({
            partitionedQueryExecutionInfoVersion: 2,
            queryInfo: {
                distinctType: "None", top: null,
                offset: paging ? Number(paging[1]) : null, limit: paging ? Number(paging[2]) : null,
                orderBy: [], orderByExpressions: [], groupByExpressions: [], groupByAliases: [],
                aggregates: [], groupByAliasToAggregateType: {},
                rewrittenQuery: paging ? query.slice(0, paging.index) : "", hasSelectValue: false
            },
            queryRanges: [{ min: "", max: "FF", isMinInclusive: true, isMaxInclusive: false }]
        }));
    });
});
server.listen(Number(port), "127.0.0.1", () => console.log(`cosmos stand-in at https://localhost:${port}`));
