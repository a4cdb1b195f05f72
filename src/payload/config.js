// The address of the Valnoro service that both workers use.
module.exports = { sunucu: process.env.VALNORO_SUNUCU || 'https://valnoro.example' };
