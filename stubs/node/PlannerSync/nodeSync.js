// Stands in for the product's PlannerSync node library (the Planner sync engine that the
// automate mode asks for running schedules and hands sync calls to). Local state only: see
// ../syncEngine.js.
module.exports = require('../syncEngine.js')('PlannerSync');
