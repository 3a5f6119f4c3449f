// Stand-in for CKFinder, a commercial file browser that no package registry serves.
// The ticket page loads ~/Scripts/ckfinder/ckfinder.js but calls nothing of it, so this holds nothing else.
