<?php
// Stand-in for print-new, the printer web API (PHP, not part of this project), for running the
// client here. It answers the call that the client makes, GET api/printers.php?action=list, with
// the printers set up on this computer, listed from data/printers.json.
header('Content-Type: application/json');
$action = isset($_GET['action']) ? $_GET['action'] : '';
if ($action !== 'list') {
    http_response_code(400);
    echo json_encode(array('success' => false, 'error' => 'Unknown action: ' . $action));
    exit;
}
$file = __DIR__ . '/../data/printers.json';
$printers = is_file($file) ? json_decode(file_get_contents($file), true) : array();
echo json_encode(array('success' => true, 'printers' => is_array($printers) ? $printers : array()));
