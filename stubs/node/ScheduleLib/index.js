// Stands in for the product's node schedule library, which the shipped NodeConfig:LibraryPath
// names (DefaultLibKey "ScheduleLib", DefaultIndexFileName "index.js"). A schedule's ActionName
// is one of these functions and its Input their argument; Jering calls each with a callback
// first.
module.exports = {
    // Sums the numbers of a JSON array: "[1,2,3]" gives "6". Input that is not a JSON array of
    // numbers fails the run with the error's message.
    sum: (callback, input) => {
        try {
            const numbers = JSON.parse(input);
            if (!Array.isArray(numbers) || numbers.some(n => typeof n !== 'number')) {
                throw new Error('Input must be a JSON array of numbers');
            }
            callback(null, String(numbers.reduce((total, n) => total + n, 0)));
        } catch (error) {
            callback(error);
        }
    },
    // The Windows service's StartFunction and StopFunction (CommonProps:WindowServiceSettings:SeriveOptions).
    onServiceStart: (callback) => callback(null, 'Service started'),
    onServiceStop: (callback) => callback(null, 'Service stopped')
};
