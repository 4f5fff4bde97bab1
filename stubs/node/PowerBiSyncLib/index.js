// Stands in for the product's PowerBiSyncLib node library (the Power BI / OneDrive sync engine
// that the automate mode asks for running schedules and hands sync calls to). Local state only:
// see ../syncEngine.js.
module.exports = require('../syncEngine.js')('PowerBiSyncLib');
