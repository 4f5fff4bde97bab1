// Shared by the PowerBiSyncLib and PlannerSync stand-ins: the bookkeeping of an outside sync
// library that the program drives through Jering (each export takes the callback first). One
// engine per library file, holding what it was asked: the config handed to SetConfig and the
// syncs it started. A sync runs for SYNC_STUB_MS milliseconds (60000 unless the environment
// says otherwise) and then ends. The licence settings in the config are only kept and passed on
// with each run; the engine never checks, grants or makes a licence.
module.exports = function createEngine(libraryName) {
    const syncMs = parseInt(process.env.SYNC_STUB_MS || '60000', 10);
    let config = {};
    const running = {};

    // A sync is known by the ScheduleId in its JSON input, or by the whole input otherwise.
    function keyOf(input) {
        try {
            const parsed = JSON.parse(input);
            if (parsed && parsed.ScheduleId) {
                return String(parsed.ScheduleId);
            }
        } catch (e) {
        }
        return String(input);
    }

    function startSync(command) {
        return function (callback, input) {
            const key = keyOf(input);
            if (running[key]) {
                callback(null, 'In Progress');
                return;
            }
            const run = {
                library: libraryName,
                command: command,
                input: input,
                startedAt: new Date().toISOString(),
                serviceHost: config.serviceHost,
                licenseInfo: config.licenseInfo
            };
            running[key] = run;
            setTimeout(function () {
                delete running[key];
            }, syncMs).unref();
            callback(null, JSON.stringify(run));
        };
    }

    return {
        SetConfig: function (callback, configJson) {
            config = Object.assign({}, config, JSON.parse(configJson || '{}'));
            callback(null, JSON.stringify(config));
        },
        IsSyncInProgress: function (callback, input) {
            callback(null, running.hasOwnProperty(keyOf(input)));
        },
        GetScheduleStatus: function (callback) {
            callback(null, JSON.stringify(running));
        },
        runSyncTask: startSync('runSyncTask'),
        velsatoonedriveSync: startSync('velsatoonedriveSync')
    };
};
