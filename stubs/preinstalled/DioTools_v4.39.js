// Placeholder for the preinstalled script "DioTools_v4.39". Its real code is third-party and not part of
// this repository; this stand-in only logs that it was loaded.
console.log('GrepoBot: placeholder for DioTools_v4.39 loaded');
