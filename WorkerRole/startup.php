<?php
// The worker role's startup script, named by the StartupScript setting: prints one line.
echo "PHP worker role script ran at " . date('c') . "\n";
