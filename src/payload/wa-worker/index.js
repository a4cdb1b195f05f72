// Watches the customer's Valnoro WhatsApp queue.
const { izle } = require('../config');

izle('/api/whatsapp', async () => {});
