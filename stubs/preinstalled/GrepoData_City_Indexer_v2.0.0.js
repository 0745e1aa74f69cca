// Placeholder for the preinstalled script "GrepoData_City_Indexer_v2.0.0". Its real code is third-party and not part of
// this repository; this stand-in only logs that it was loaded.
console.log('GrepoBot: placeholder for GrepoData_City_Indexer_v2.0.0 loaded');
