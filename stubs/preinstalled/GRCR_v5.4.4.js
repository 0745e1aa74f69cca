// Placeholder for the preinstalled script "GRCR_v5.4.4". Its real code is third-party and not part of
// this repository; this stand-in only logs that it was loaded.
console.log('GrepoBot: placeholder for GRCR_v5.4.4 loaded');
